namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// Each type is one the revert undoes.
    /// </summary>
    public enum ChangeLogEntryType
    {
        CreateDirectory,
        RemoveDirectory,
        CreateFile,
        ModifiyFile,
        RemoveFile,
        CreateRegKey,
        CreateRegValue,
        RemoveRegKey,
        ModifyRegValue,
        RemoveRegValue,
        Custom
    }
}
