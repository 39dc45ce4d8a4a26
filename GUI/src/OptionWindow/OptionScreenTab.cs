namespace GUI.OptionWindow
{
    /// <summary>
    /// A tab of the options window: OK saves it when it has changes.
    /// </summary>
    public interface OptionScreenTab
    {
        bool SaveNeeded();

        void SaveChanges();
    }
}
