/*
 * A mutable record of public fields with no logic; Label and Px stay null until set.
 */
using System.Collections.Generic;

namespace PdfEditor;

class SegObj
{
    public int Id;
    public bool Stamp;
    public double Cy, Cx;
    public double R, Mu, Sd, Ml, Sl;
    public int X0, Y0, X1, Y1;
    public string Label;
    public List<int> Px;
}
