// Stand-in for Autodesk Revit's API (RevitAPI.dll): tambahan view dan anotasi untuk perintah penyajian (perataan teks dan sel schedule).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment { Left = 1024, Center = 2048, Right = 4096 }
    public enum ScheduleHorizontalAlignment { Left = 0, Center = 1, Right = 2 }

    public partial class TextNoteOptions
    {
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
    }
}
