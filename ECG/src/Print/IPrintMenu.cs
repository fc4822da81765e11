namespace ECG.Print
{
    /// <summary>
    /// A page that the main window's print menu serves: it enables the menu and prints when the menu is chosen.
    /// </summary>
    public interface IPrintMenu
    {
        delegate void Enabler(bool enable);

        event Enabler SetEnable;

        void PrintMenuSelected();
    }
}
