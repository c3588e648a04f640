/*
 * Holds a string, one BajaItem and a list of BajaItems.
 */
using System.Collections.Generic;

namespace Rennovel
{
    public class BajaMark
    {
        public string Mark;
        public BajaItem Wakil;
        /// <summary>
        /// Starts empty per instance, so items can be added without a null check.
        /// </summary>
        public List<BajaItem> Anggota = new List<BajaItem>();
    }

}
