using VallaTix.Database;

namespace VallaTix.Helpers;
///<Summary> Represents the SystemInformation. </Summary>
public static class SystemInformation
{
    ///<Summary> Indicates whether the Information is First Run. </Summary>
    public static bool IsFirstRun =>  false;
    ///<Summary> Indicates whether the Information is App Updated. </Summary>
    public static bool IsAppUpdated => false;
}
