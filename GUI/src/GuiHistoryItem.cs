using System;

namespace GUI
{
    /// <summary>
    /// A finished download; the Top 10 panel shows the selected ones.
    /// </summary>
    public class GuiHistoryItem
    {
        /// <summary>
        /// New items start selected, so each finished download shows in the Top 10 at once.
        /// </summary>
        private bool isSelected = true;

        public GuiHistoryItem(string title)
        {
            Title = title;
        }

        public string Title { get; private set; }

        public bool IsSelected
        {
            get { return isSelected; }
            // The event is raised even when the value is unchanged.
            set
            {
                isSelected = value;
                if (IsSelectedChanged != null)
                    IsSelectedChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsSelectedChanged;
    }
}
