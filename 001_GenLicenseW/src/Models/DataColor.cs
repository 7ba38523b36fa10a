/*
 * Holds a single WPF Brush, exposed as a settable Color property.
 */
using System.Windows.Media;

namespace GenLicenseW.Models;

public struct DataColor
{
    public Brush Color { get; set; }
}
