namespace MSILayer.ColumnDataTypes {
  /// <summary>
  /// A column value kept as the text the column holds; a null value reads as the empty string.
  /// Two values are equal when they are of one type and hold the same text, and a value compares
  /// with a string through its text.
  /// </summary>
  public abstract class TextColumnValue {
    private readonly string _value;

    protected TextColumnValue(string value) {
      this._value = value;
    }

    public string Value => this._value ?? string.Empty;

    public static implicit operator string(TextColumnValue value) {
      return value == null ? string.Empty : value.Value;
    }

    public override string ToString() {
      return this.Value;
    }

    public override bool Equals(object obj) {
      TextColumnValue other = obj as TextColumnValue;
      return (object) other != null && other.GetType() == this.GetType() && other.Value == this.Value;
    }

    public override int GetHashCode() {
      return this.Value.GetHashCode();
    }

    public static bool operator ==(TextColumnValue left, TextColumnValue right) {
      return object.Equals(left, right);
    }

    public static bool operator !=(TextColumnValue left, TextColumnValue right) {
      return !object.Equals(left, right);
    }
  }

  /// <summary>
  /// Text in which [Property], [#File], [$Component] and similar references are resolved at install time.
  /// </summary>
  public class Formatted : TextColumnValue {
    public Formatted(string value) : base(value) {
    }
  }

  public class Condition : TextColumnValue {
    public Condition(string value) : base(value) {
    }
  }

  /// <summary>
  /// A registry key path without its root.
  /// </summary>
  public class RegPath : TextColumnValue {
    public RegPath(string value) : base(value) {
    }
  }

  /// <summary>
  /// The source of a custom action: a Binary, File, Property or Directory key.
  /// </summary>
  public class CustomSource : TextColumnValue {
    public CustomSource(string value) : base(value) {
    }
  }

  /// <summary>
  /// A cabinet name; a leading '#' marks a cabinet stored inside the package.
  /// </summary>
  public class Cabinet : TextColumnValue {
    public Cabinet(string value) : base(value) {
    }
  }

  /// <summary>
  /// The name of a property.
  /// </summary>
  public class Property : TextColumnValue {
    public Property(string value) : base(value) {
    }
  }

  /// <summary>
  /// A shortcut target: a Feature key, or formatted text for a non-advertised shortcut.
  /// </summary>
  public class Shortcut : TextColumnValue {
    public Shortcut(string value) : base(value) {
    }
  }

  /// <summary>
  /// A file version such as "1.2.3.4"; empty for an unversioned file.
  /// </summary>
  public class Version : TextColumnValue {
    public Version(string value) : base(value) {
    }
  }

  /// <summary>
  /// A GUID in the registry format MSI uses, upper case in braces.
  /// </summary>
  public class Guid : TextColumnValue {
    /// <summary>
    /// A new, unique GUID.
    /// </summary>
    public Guid() : this(System.Guid.NewGuid().ToString("B").ToUpperInvariant()) {
    }

    public Guid(string value) : base(value) {
    }
  }
}
