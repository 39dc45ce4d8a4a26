namespace GUI.Messages
{
    /// <summary>
    /// Messages MainWindow.ShowMessageBox shows; each name is the key of its text in the language
    /// strings.
    /// </summary>
    public enum Messages
    {
        Tags
    }
}
