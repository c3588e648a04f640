// Stand-in for Autodesk Revit's API (RevitAPI.dll): the Autodesk.Revit.DB.Electrical namespace (add-in files import it).
namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType
    {
        UndefinedSystemType, Data, PowerCircuit, Telephone, Security, FireAlarm, NurseCall, Controls,
        Communication, PowerBalanced, PowerUnBalanced
    }
}
