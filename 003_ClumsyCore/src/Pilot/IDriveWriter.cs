namespace ClumsyCore.Pilot
{
    /// <summary>
    /// A pilot's drive writer: the abilities' writer classes implement it, and PilotBase keeps one
    /// per CanDrive attribute.
    /// </summary>
    public interface IDriveWriter
    {
    }
}
