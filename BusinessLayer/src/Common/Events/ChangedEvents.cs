namespace BusinessLayer.Common.Events
{
    /// <summary>
    /// Base of the messages that tell that a property of a model has changed.
    /// </summary>
    public abstract class PropertyChangedEvent
    {
        public string ChangedPropertyName { get; set; }
    }

    public class ProductInfoEvent : PropertyChangedEvent
    {
    }

    public class DiffFileEvent : PropertyChangedEvent
    {
    }

    public class TShortEvent : PropertyChangedEvent
    {
    }

    public class AppxPropertiesEvent : PropertyChangedEvent
    {
    }

    /// <summary>
    /// The selected profile changed; listeners reload what they show of it.
    /// </summary>
    public class SelectedProfileChangedEvent
    {
    }

    /// <summary>
    /// The main window should refresh its title.
    /// </summary>
    public class ChangeWindowTitleEvent
    {
    }
}
