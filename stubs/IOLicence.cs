// Remplacement de la bibliothèque externe « IOLicence.V2 » : ensemble de droits (droit => permission).
using System.Collections.Generic;
using System.Linq;

namespace IOLicence.V2
{
    public class Rights
    {
        private readonly Dictionary<string, string> _Permissions = new Dictionary<string, string>();

        public string this[string right]
        {
            get
            {
                string permission;
                return _Permissions.TryGetValue(right, out permission) ? permission : null;
            }
            set
            {
                _Permissions[right] = value;
            }
        }

        /// <summary>
        /// Vrai si chacun des droits demandés est détenu avec la même permission
        /// </summary>
        public bool ContainsAll(Rights needed)
        {
            return needed._Permissions.All(kv => this[kv.Key] == kv.Value);
        }
    }
}
