/*
 * Keeps the named standards in one lazily created instance and tracks the selected standard in a
 * static property. The private constructor registers the single IEC standard and selects it. The
 * static constructor touches GetInstance, so Actual is already set the first time the type is
 * used. Both Set methods return false on success.
 */
using System.Collections.Generic;
using System.Linq;
using Peldetix.Device.TransformerTable.Transformer;

namespace Peldetix.Device.TransformerTable.Standard
{
    public class StandardManager
    {
        private static StandardManager _instance;
        public static StandardManager GetInstance => _instance ?? (_instance = new StandardManager());

        private readonly Dictionary<string, StandardBase> _AllStandard;


        static StandardManager()
        {
            var _ = GetInstance;
        }


        private static StandardBase ad;
        public static StandardBase Actual
        {
            [System.Diagnostics.DebuggerStepThrough]
            get => ad;
            set => ad = value;
        }

        private StandardManager()
        {
            _AllStandard = new Dictionary<string, StandardBase>()
            {
                {"IEC", new StandardBase("IEC", "IEC", Transformer.Tables.TrafoConstIEC)},
            };
            Actual = _AllStandard["IEC"];
        }


        public static StandardBase GetStandard(string Name)
        {
            return GetInstance.Get(Name);
        }

        public StandardBase Get(string Name)
        {
            StandardBase stdb;
            // An unknown name leaves stdb at its default, so null is returned; names are compared
            // case-sensitively.
            _AllStandard.TryGetValue(Name, out stdb);
            return stdb;
        }

        /// <summary>
        /// Returns false after selecting a known standard, and true for an unknown name, leaving
        /// Actual unchanged.
        /// </summary>
        public bool Set(string Name)
        {
            if (_AllStandard.ContainsKey(Name))
            {
                Actual = _AllStandard[Name];
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts any StandardBase, registered or not; for null or any other type it returns true
        /// and keeps Actual.
        /// </summary>
        public static bool Set(object Std)
        {
            var std = Std as StandardBase;
            {
                if (std != null)
                {
                    Actual = std;
                    return false;
                }
            }

            return true;
        }

       
        /// <summary>
        /// Builds a new list on each access, so callers can change it without touching the
        /// registry.
        /// </summary>
        public List<StandardBase> GetAllStandards => _AllStandard.Values.ToList();
    }
}
