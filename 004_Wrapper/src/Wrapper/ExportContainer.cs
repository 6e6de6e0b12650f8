using ECMConnectors;
using System.Collections.Generic;

namespace Wrapper
{
    /// <summary>
    /// Classe conteneur statique des exports ECMConnectors
    /// </summary>
    public class ExportContainer
    {
        // Dico par type de connecteur qui stocke les dictionnaires des exports par configuration
        private static Dictionary<string, MyDico> _lstIExports = new Dictionary<string, MyDico>();

        /// <summary>
        /// Classe interne pour identifier les dictionnaires d'export par type de connecteur
        /// </summary>
        private class MyDico
        {
            /// <summary>
            /// Dictionnaire des export ECMConnectors création et référencement de la liste des connecteurs de sortie stockés par configuratrion
            /// </summary>
            public Dictionary<string, IExport> dico;

            /// <summary>
            /// Cosntructeur
            /// </summary>
            public MyDico()
            {
                // The inner dictionary is created here so GetExportObj can index .dico straight
                // away without a null check on a newly added entry.
                dico = new Dictionary<string, IExport>();
            }
        }

        /// <summary>
        /// Permet de recuperer l'objet IExport en fonction de la configuration passé en argument
        /// Stock les objets en mémoire pour ne pas avoir à les récupérer constement
        /// </summary>
        /// <param name="configID">Le Path de la configuration</param>
        /// <param name="conType">Le type de connecteur</param>
        /// <returns>L'export créé</returns>
        public static IExport GetExportObj(string configID, string conType)
        {
            // Verifie si le type de connecteur est dans la liste des connecteurs
            if (!_lstIExports.ContainsKey(conType))
            {
                // Si il n'existe pas encore, on l'ajoute dans la liste
                _lstIExports.Add(conType, new MyDico());
            }

            // Verifie si la configuration est dans la liste des exports de ce type
            if (!_lstIExports[conType].dico.ContainsKey(configID))
            {
                // Si il n'existe pas encore, on l'ajoute dans la liste
                _lstIExports[conType].dico.Add(configID, ExportFactory.GetExport(conType));
            }

            // On recupère l'objet contenu dans la lsite à l'emplacement du path de la configuration
            IExport myImp = _lstIExports[conType].dico[configID];

            // Repeated calls with the same conType and configID return the same instance, and
            // ExportFactory.GetExport runs only on the first call for that pair. The factory
            // receives only conType, so configID only keeps the instances apart. Keys use the
            // default case-sensitive comparison, so "A" and "a" get separate exports. A null
            // conType or configID makes the dictionary throw ArgumentNullException.
            return myImp;
        }
    }
}
