/*
 * Holds the values PlatformDetector.Detect fills in for one recognized model; the firmware name
 * fields stay null when IsKbl is set.
 */
namespace SoFMaxxAudioInstall;

internal sealed class PlatformConfig
{
    public bool    IsKbl              { get; set; }
    public string? Smbios             { get; set; }
    public string? SofIntermediatePath { get; set; }
    public string? SofFwName          { get; set; }
    public string? SofDstFwName       { get; set; }
    public string? CrosURL            { get; set; }
    public string? CrosPath           { get; set; }
}
