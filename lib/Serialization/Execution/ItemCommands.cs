namespace Sitecore.ZalneVio.Serialization.Execution
{
    /// <summary>
    /// Item commands the server executes; sent in snake case (add_from_template, ...).
    /// </summary>
    public enum ItemCommands
    {
        AddFromTemplate,
        UpdateItem,
        MoveToRecycleBin,
        Rename,
        MoveToDestination,
    }

    /// <summary>
    /// The parts of an update_item command.
    /// </summary>
    public enum ItemUpdateCommands
    {
        ChangeTemplate,
        RemoveVersion,
        ResetField,
        UpdateField,
    }
}
