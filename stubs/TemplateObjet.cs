// Remplacement de la bibliothèque externe « TemplateObjet » : traitements en cours, identifiés par ToString().
using System;
using System.Collections.Concurrent;

namespace TemplateObjet
{
    public class ProgressTraitment : IDisposable
    {
        private readonly ConcurrentDictionary<string, ProgressTraitment> _Children = new ConcurrentDictionary<string, ProgressTraitment>();

        /// <summary>
        /// Enregistre un sous-traitement, faux si un traitement de même identité est déjà enregistré
        /// </summary>
        public bool Register(ProgressTraitment traitment)
        {
            return _Children.TryAdd(traitment.ToString(), traitment);
        }

        public void Unregister(ProgressTraitment traitment)
        {
            ProgressTraitment removed;
            _Children.TryRemove(traitment.ToString(), out removed);
        }

        public virtual void Dispose()
        {
            _Children.Clear();
        }
    }
}
