/*
 * Plain data holders for columns, rows with ids and original values, and undo entries.
 */
using System.Collections.Generic;

namespace Rennovel
{
    internal class PeCol { public string Name, Header; public bool Ro, Ptr; public List<string> Picks; public bool Tabel; }
    internal class PeRow { public long Id; public long[] Ids; public string Name; public string[] Orig; }

    internal class PeUndo { public PeRow Row; public int Col; public string Old; }
}
