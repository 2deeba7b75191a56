namespace VallaTix.Enums
{
    /// <summary>The kind of Windows device the program runs on (from its device family).</summary>
    public enum Device
    {
        Unknown,
        Computer,
        Xbox,
        HoloLens,
        SurfaceHub,
        IoT,
        Phone,
    }
}
