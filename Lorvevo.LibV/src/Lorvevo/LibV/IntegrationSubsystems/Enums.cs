/*
 * Enumerations for the integration subsystems and for package properties. Some members mirror
 * Win32 constant sets named in their summaries, [Flags] types combine with bitwise OR, and a few
 * types define only a zero member, so other values must be cast from their underlying type.
 */
using System;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public enum ComPlatform
    {
        Win32,
        Win64,
        /// <summary>
        /// Classic32 shares the value 0 with Win32, so parsing either name gives the same value,
        /// and ToString may print either name.
        /// </summary>
        Classic32 = Win32
    }

    public enum ComThreadingMode
    {
        Apartment,
        Both,
        Free,
        Neutral,
        Single
    }

    /// <summary>DVASPECT values.</summary>
    [Flags]
    public enum ComDvAspect
    {
        /// <summary>
        /// Aspects combine as bits; Content | Icon gives 5.
        /// </summary>
        Content = 1,
        Thumbnail = 2,
        Icon = 4,
        DocPrint = 8
    }

    /// <summary>OLEMISC flags.</summary>
    [Flags]
    public enum ComOleMiscCharacteristics
    {
        /// <summary>
        /// Each characteristic is its own bit, so a set such as RecomposeOnResize | InsideOut is
        /// 0x81.
        /// </summary>
        RecomposeOnResize = 0x1,
        OnlyIconic = 0x2,
        InsertNotReplace = 0x4,
        Static = 0x8,
        CantLinkInside = 0x10,
        CanLinkByOle1 = 0x20,
        IsLinkObject = 0x40,
        InsideOut = 0x80,
        ActivateWhenVisible = 0x100,
        RenderingIsDeviceIndependent = 0x200,
        InvisibleAtRuntime = 0x400,
        AlwaysRun = 0x800,
        ActsLikeButton = 0x1000,
        ActsLikeLabel = 0x2000,
        NoUIActivate = 0x4000,
        Alignable = 0x8000,
        SimpleFrame = 0x10000,
        SetClientSiteFirst = 0x20000,
        ImeMode = 0x40000
    }

    /// <summary>IPersistStorage type of an embeddable object.</summary>
    public enum ObjectEmbeddingType : uint
    {
        /// <summary>
        /// The underlying type is uint, and the three members are plain values, not flags.
        /// </summary>
        None = 0,
        IPersistStorage = 1,
        IPersistStream = 2
    }

    /// <summary>LIBFLAGS of a type library.</summary>
    [Flags]
    public enum TypeLibraryFlags : uint
    {
        /// <summary>
        /// None is 0, so HasFlag(None) is true for every value.
        /// </summary>
        None = 0,
        Restricted = 1,
        Control = 2,
        Hidden = 4,
        HasDiskImage = 8
    }

    public enum ShellExtensionBitness
    {
        Bitness32,
        Bitness64
    }

    public enum BrowserPluginBitness
    {
        Bitness32,
        Bitness64,
        /// <summary>
        /// X86 is an alias of Bitness32 and has the value 0.
        /// </summary>
        X86 = Bitness32
    }

    public enum ShellExtensionHandlerType
    {
        /// <summary>
        /// No values are given, so members number from 0 in the order listed; reordering them
        /// changes every stored integer.
        /// </summary>
        ColumnProvider,
        CopyHook,
        DataObject,
        DragAndDrop,
        DropTarget,
        Icon,
        IconOverlay,
        Image,
        Infotip,
        Metadata,
        PropertySheet,
        Search,
        ShellLink,
        ShellLinkAnsi,
        ShortcutMenu,
        StaticSearch,
        StructuredStorage,
        ThumbnailImage
    }

    public enum BrowserPluginType
    {
        BrowserHelperObject,
        ExplorerBar,
        ShortcutMenu,
        Toolbar,
        ToolbarButtonOrMenuItem
    }

    public enum ToolbarButtonMenuItemActionType
    {
        InvokeCom,
        OpenExplorerBar,
        RunExecutable,
        RunScript
    }

    public enum MenuItemPlacement
    {
        ToolsMenu,
        HelpMenu
    }

    public enum ShortcutMenuBrowserPluginContext
    {
        /// <summary>
        /// Default is the only named context; other integers can still be held by casting.
        /// </summary>
        Default = 0
    }

    public enum SoftwareClientType
    {
        Browser,
        Email,
        InstantMessaging,
        JavaVM,
        MediaPlayer
    }

    public enum SxSAssemblyType
    {
        Win32,
        Win32Policy
    }

    public enum SxSAssemblyArchitecture
    {
        X86,
        Amd64,
        IA64
    }

    /// <summary>Virtual-key code of a shortcut's hot key (low byte of IShellLink hot key).</summary>
    public enum ShortcutHotkey : byte
    {
        /// <summary>
        /// Only None is named; any other virtual-key code is a cast byte.
        /// </summary>
        None = 0
    }

    /// <summary>HOTKEYF_* modifier flags (high byte of IShellLink hot key).</summary>
    [Flags]
    public enum ShortcutHotkeyModifiers : byte
    {
        /// <summary>
        /// Following the summaries, a full hot key word is (modifiers &lt;&lt; 8) | key; Control |
        /// Alt is 6, which gives 0x06 in the high byte.
        /// </summary>
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Extended = 8
    }

    /// <summary>SW_* show command of a shortcut.</summary>
    public enum ShortcutWindowOpenState
    {
        /// <summary>
        /// Values are not consecutive, so an unnamed value such as 2 can still be cast.
        /// </summary>
        Normal = 1,
        Maximized = 3,
        Minimized = 7
    }

    /// <summary>Shell verb SuppressionPolicy value (REST_* policy id).</summary>
    public enum RestrictionPolicy : uint
    {
        /// <summary>
        /// Only None is named; other policy ids are cast from uint.
        /// </summary>
        None = 0
    }

    /// <summary>FTA_* EditFlags of a file type or protocol.</summary>
    [Flags]
    public enum FileTypeAttributeFlags : uint
    {
        /// <summary>
        /// Bits 0x4000, 0x40000 and 0x80000 have no member, and such values still survive a cast
        /// from uint.
        /// </summary>
        None = 0,
        Exclude = 0x1,
        Show = 0x2,
        HasExtension = 0x4,
        NoEdit = 0x8,
        NoRemove = 0x10,
        NoNewVerb = 0x20,
        NoEditVerb = 0x40,
        NoRemoveVerb = 0x80,
        NoEditDesc = 0x100,
        NoEditIcon = 0x200,
        NoEditDflt = 0x400,
        NoEditVerbCmd = 0x800,
        NoEditVerbExe = 0x1000,
        NoDDE = 0x2000,
        NoEditMime = 0x8000,
        OpenIsSafe = 0x10000,
        AlwaysUnsafe = 0x20000,
        NoRecentDocs = 0x100000,
        SafeForElevation = 0x200000,
        AlwaysUseDirectInvoke = 0x400000
    }
}

namespace Lorvevo.LibV.Properties
{
    /// <summary>Internet Explorer elevation policy (0 to 3).</summary>
    public enum IELowRightsElevationLaunchMode
    {
        /// <summary>
        /// Values run 0 to 3 in the order listed.
        /// </summary>
        PreventLaunch = 0,
        LaunchSilentlyLow = 1,
        Prompt = 2,
        LaunchSilentlyMedium = 3
    }

    /// <summary>ActiveX Compatibility Flags value.</summary>
    [Flags]
    public enum ActiveXCompatibilityFlags : uint
    {
        None = 0,
        /// <summary>
        /// KillBit is the only named flag; other set bits are kept as unnamed bits of the uint.
        /// </summary>
        KillBit = 0x400
    }

    public enum ActiveXBitness
    {
        Bitness32,
        Bitness64
    }
}
