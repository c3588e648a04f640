// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Offset kurva: tiap titik digeser offsetDist * (tangen x referenceVector).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Curve
    {
        /// <summary>Kurva sejajar: garis digeser, busur berubah jari-jari (positif ke kanan terhadap referenceVector).</summary>
        public Curve CreateOffset(double offsetDist, XYZ referenceVector)
        {
            if (referenceVector == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("referenceVector");
            Line l = this as Line;
            if (l != null)
            {
                XYZ geser = l.Direction.CrossProduct(referenceVector);
                if (geser.GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The reference vector is parallel to the line.");
                return CreateTransformed(Transform.CreateTranslation(geser.Normalize() * offsetDist));
            }
            Arc a = this as Arc;
            if (a == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve cannot be offset.");
            double tanda = a.Normal.DotProduct(referenceVector) >= 0 ? 1 : -1;
            double r = a.Radius + tanda * offsetDist;
            if (r <= 1e-9) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The offset arc would have no radius.");
            Func<XYZ, XYZ> ke = p => a.Center + (p - a.Center).Normalize() * r;
            return Arc.Create(ke(GetEndPoint(0)), ke(GetEndPoint(1)), ke(Evaluate(0.5, true)));
        }
    }
}
