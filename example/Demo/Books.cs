/*
 * Keeps books in memory in a concurrent dictionary keyed by id, and exposes methods marked
 * [RestApi] to list, read, create and delete them. Each instance has its own store and id counter.
 * Reading or deleting an id that is not stored throws FileNotFoundException, with the id in its
 * message.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WebServiceCore.RestApi;

namespace Example.Demo
{
    public class Book
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
    }

    /// <summary>
    /// API de démonstration : des livres gardés en mémoire, servis sous /api/Demo/Books
    /// </summary>
    public class Books : IRestAPI
    {
        private readonly ConcurrentDictionary<int, Book> _Books = new ConcurrentDictionary<int, Book>();
        private int _LastId;

        [RestApi]
        public List<Book> GetList()
        {
            // Values of a ConcurrentDictionary come in no set order, so sorting by Id gives a
            // stable listing.
            return _Books.Values.OrderBy(b => b.Id).ToList();
        }

        [RestApi]
        public Book GetBook(int id)
        {
            Book book;
            if (!_Books.TryGetValue(id, out book))
            {
                throw new FileNotFoundException(string.Format("Livre {0} introuvable", id));
            }
            return book;
        }

        [RestApi]
        public Book PostBook([RestApiParam(Location = ParamLocation.Body)] Book book)
        {
            // Interlocked.Increment gives each concurrent post a distinct id: the first post gets
            // 1, the next gets 2. Ids are not reused after a delete, and any Id sent in the body
            // is overwritten.
            book.Id = Interlocked.Increment(ref _LastId);
            _Books[book.Id] = book;
            return book;
        }

        [RestApi]
        [RestApiRight("books", "write")]
        public Book DeleteBook(int id)
        {
            Book book;
            if (!_Books.TryRemove(id, out book))
            {
                throw new FileNotFoundException(string.Format("Livre {0} introuvable", id));
            }
            return book;
        }
    }
}
