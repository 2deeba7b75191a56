/*
 * Builds the XAML type description for one index into two parallel tables: _typeNameTable holds
 * the XAML name and _typeTable the CLR Type at the same position. CreateXamlType switches on that
 * index. Some entries get a bare XamlSystemBaseType carrying only name and Type. Others get a
 * XamlUserType that also names a base type, resolved through GetXamlTypeByName, and can add a
 * construction delegate, a static initializer, member names, enum values, collection or dictionary
 * add delegates and flags. The index ties together the tables, the case labels and the number
 * inside each delegate name such as Activate_6_AcrylicBrush, so all four must change together.
 */
namespace VallaTix.VallaTix_WinUI3_XamlTypeInfo
{
    using global::System;
    using global::System.Collections.Generic;

    internal partial class XamlTypeInfoProvider
    {
        /// <summary>
        /// Turns a table index into a new type description. Each call builds a new object, and this
        /// method keeps no reference to it, so any reuse of results is up to the caller. Both
        /// tables are read before the switch, so typeIndex must be valid for both. An index the
        /// tables hold but no case covers falls through and returns null. Example: index 5 reaches
        /// case 5 and returns a XamlSystemBaseType holding _typeNameTable[5] and _typeTable[5].
        /// </summary>
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            // The switch has no default branch. Starting at null is what an unmatched index
            // returns, and it lets the compiler accept the final return without every path
            // assigning the local. The local is declared as XamlSystemBaseType, yet most cases
            // store a XamlUserType in it, so that type must stay assignable to XamlSystemBaseType
            // for those cases to compile.
            XamlSystemBaseType xamlType=null;

            // Both lookups use the same index, so the two tables must hold a name and a Type for
            // the same thing at each position. If one table gains or loses an entry without the
            // other, every later index describes a name with the wrong Type.
            string typeName = _typeNameTable[typeIndex];
            // userType is passed unchanged into every description built below. A case never looks
            // up its own CLR type. Only base types are looked up, and those go by name.
            Type userType = _typeTable[typeIndex];

            // Each case label matches the number embedded in that case's delegate names, for
            // example case 6 uses Activate_6_AcrylicBrush and StaticInitializer_6_AcrylicBrush.
            // Renumbering a case therefore also means renaming those delegates and moving the
            // matching table rows.
            switch (typeIndex)
            {
                // The only entry in this method that sets DictionaryAdd, which makes it the
                // dictionary-shaped description among all the cases.
                case 0:
                {
                    // The base is requested by its XAML name as an argument, so GetXamlTypeByName
                    // runs, and resolves Microsoft.UI.Xaml.ResourceDictionary, before this
                    // XamlUserType is constructed. A misspelt base name is not caught by the
                    // compiler, because it is only a string.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                    // Activate_0_XamlControlsResources is the delegate this description uses to
                    // create an instance. Entries that leave Activator unset carry no way of
                    // constructing their type through this description.
                    userTypeInfo.Activator = Activate_0_XamlControlsResources;
                    // Every XamlUserType built in this method gets a StaticInitializer except
                    // cases 41 and 176, the two whose base is System.Array.
                    userTypeInfo.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                    // MapAdd_0_XamlControlsResources is stored as the dictionary-add delegate. No
                    // other case assigns DictionaryAdd.
                    userTypeInfo.DictionaryAdd = MapAdd_0_XamlControlsResources;
                    // Member names are plain strings. Renaming the property on the class does not
                    // update this string, and the compiler does not flag the mismatch.
                    userTypeInfo.AddMemberName("UseCompactResources");
                    // The finished XamlUserType goes into the XamlSystemBaseType-typed local. Each
                    // case ends with break, so exactly one description is built per call.
                    xamlType = userTypeInfo;
                    break;
                }
                // Cases 1 to 5 run in a row and each yields a bare XamlSystemBaseType.
                case 1:
                {
                    // A bare description holds only the table name and Type. It has no base
                    // lookup, no activator, no initializer and no member names.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 2:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 3:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 4:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 5:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 6:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Media.XamlCompositionBrushBase.
                    // The entry gets both an Activator and five member names, and it is not marked
                    // with SetIsLocalType.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Media.XamlCompositionBrushBase"));
                    userTypeInfo.Activator = Activate_6_AcrylicBrush;
                    userTypeInfo.StaticInitializer = StaticInitializer_6_AcrylicBrush;
                    // The five AddMemberName calls below register TintColor through
                    // TintTransitionDuration one by one. Adding or dropping a property means
                    // adding or dropping the string here as well.
                    userTypeInfo.AddMemberName("TintColor");
                    userTypeInfo.AddMemberName("TintOpacity");
                    userTypeInfo.AddMemberName("AlwaysUseFallback");
                    userTypeInfo.AddMemberName("TintLuminosityOpacity");
                    userTypeInfo.AddMemberName("TintTransitionDuration");
                    xamlType = userTypeInfo;
                    break;
                }
                // Another bare entry. The bare cases are spread through the numbering rather than
                // grouped at one end.
                case 7:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 8:
                {
                    // A value-type entry based on System.ValueType. It has four member names, A,
                    // R, G and B, and no Activator.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_8_Color;
                    userTypeInfo.AddMemberName("A");
                    userTypeInfo.AddMemberName("R");
                    userTypeInfo.AddMemberName("G");
                    userTypeInfo.AddMemberName("B");
                    xamlType = userTypeInfo;
                    break;
                }
                case 9:
                {
                    // The base is requested as "Object", not "System.Object". The name must match
                    // how that entry's name is spelt in _typeNameTable, character for character,
                    // because the lookup is by string.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    // Only the initializer is attached. There are no members, activator or flags.
                    userTypeInfo.StaticInitializer = StaticInitializer_9_ValueType;
                    xamlType = userTypeInfo;
                    break;
                }
                // Bare entry.
                case 10:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 11:
                {
                    // Case 11 is the one entry in this method that sets a boxed type and a
                    // BoxInstance delegate.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    // The boxed type is looked up under the short name "Double". Like "Object",
                    // this string must match the name spelt in the table for that entry.
                    userTypeInfo.SetBoxedType(GetXamlTypeByName("Double"));
                    // The delegate is bound to BoxType<Double> on this same userTypeInfo instance.
                    // Its type argument must agree with the "Double" named just above. Changing
                    // one without the other leaves the description naming one boxed type while
                    // boxing through another.
                    userTypeInfo.BoxInstance = new BoxInstanceMethod(userTypeInfo.BoxType<Double>);
                    userTypeInfo.StaticInitializer = StaticInitializer_11_Nullable;
                    // SetIsReturnTypeStub marks the entry. Every entry that calls it in this
                    // method leaves Activator unset.
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 12:
                {
                    // A System.ValueType-based stub entry with only an initializer. It has no
                    // members, so it exposes nothing by member name.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_12_TimeSpan;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 13:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Media.SystemBackdrop. The entry
                    // has an Activator and an initializer but no member names.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Media.SystemBackdrop"));
                    userTypeInfo.Activator = Activate_13_DesktopAcrylicBackdrop;
                    userTypeInfo.StaticInitializer = StaticInitializer_13_DesktopAcrylicBackdrop;
                    xamlType = userTypeInfo;
                    break;
                }
                case 14:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 15:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.FontIcon, with one member
                    // named Kind. Case 93 has the same shape: FontIcon base, a Kind member and the
                    // local flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.FontIcon"));
                    userTypeInfo.Activator = Activate_15_PackIconMaterialDesign;
                    userTypeInfo.StaticInitializer = StaticInitializer_15_PackIconMaterialDesign;
                    userTypeInfo.AddMemberName("Kind");
                    // SetIsLocalType is called on the VallaTix enums in cases 17, 39 and 40. It is
                    // not called on the Windows, Microsoft.UI.Xaml and SharpDX enums in cases 97,
                    // 136, 141, 152 to 161 and 179. The flag follows which types belong to this
                    // program's own namespaces.
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 16:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 17:
                {
                    // Enum entries use System.Enum as their base and list each value with
                    // AddEnumValue. They set no Activator.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_17_PackIconMaterialDesignKind;
                    // Each call pairs a string label with an enum member. The compiler checks only
                    // the enum member, so the label and the member can be renamed apart. The
                    // labels here match the member names exactly, for example "ArrowBack" with
                    // ArrowBack.
                    userTypeInfo.AddEnumValue("None", global::VallaTix.Controls.PackIconMaterialDesignKind.None);
                    userTypeInfo.AddEnumValue("ArrowBack", global::VallaTix.Controls.PackIconMaterialDesignKind.ArrowBack);
                    userTypeInfo.AddEnumValue("Settings", global::VallaTix.Controls.PackIconMaterialDesignKind.Settings);
                    userTypeInfo.AddEnumValue("Apps", global::VallaTix.Controls.PackIconMaterialDesignKind.Apps);
                    userTypeInfo.AddEnumValue("KeyboardArrowLeft", global::VallaTix.Controls.PackIconMaterialDesignKind.KeyboardArrowLeft);
                    userTypeInfo.AddEnumValue("KeyboardArrowRight", global::VallaTix.Controls.PackIconMaterialDesignKind.KeyboardArrowRight);
                    userTypeInfo.AddEnumValue("Folder", global::VallaTix.Controls.PackIconMaterialDesignKind.Folder);
                    userTypeInfo.AddEnumValue("Clear", global::VallaTix.Controls.PackIconMaterialDesignKind.Clear);
                    userTypeInfo.AddEnumValue("Menu", global::VallaTix.Controls.PackIconMaterialDesignKind.Menu);
                    userTypeInfo.AddEnumValue("OndemandVideo", global::VallaTix.Controls.PackIconMaterialDesignKind.OndemandVideo);
                    userTypeInfo.AddEnumValue("VolumeUp", global::VallaTix.Controls.PackIconMaterialDesignKind.VolumeUp);
                    userTypeInfo.AddEnumValue("VolumeDown", global::VallaTix.Controls.PackIconMaterialDesignKind.VolumeDown);
                    userTypeInfo.AddEnumValue("VolumeMute", global::VallaTix.Controls.PackIconMaterialDesignKind.VolumeMute);
                    userTypeInfo.AddEnumValue("Loop", global::VallaTix.Controls.PackIconMaterialDesignKind.Loop);
                    userTypeInfo.AddEnumValue("BorderBottom", global::VallaTix.Controls.PackIconMaterialDesignKind.BorderBottom);
                    userTypeInfo.AddEnumValue("OpenInBrowser", global::VallaTix.Controls.PackIconMaterialDesignKind.OpenInBrowser);
                    userTypeInfo.AddEnumValue("SpeakerGroup", global::VallaTix.Controls.PackIconMaterialDesignKind.SpeakerGroup);
                    userTypeInfo.AddEnumValue("PlaylistAdd", global::VallaTix.Controls.PackIconMaterialDesignKind.PlaylistAdd);
                    userTypeInfo.AddEnumValue("Add", global::VallaTix.Controls.PackIconMaterialDesignKind.Add);
                    userTypeInfo.AddEnumValue("PlayCircleFilled", global::VallaTix.Controls.PackIconMaterialDesignKind.PlayCircleFilled);
                    userTypeInfo.AddEnumValue("Close", global::VallaTix.Controls.PackIconMaterialDesignKind.Close);
                    userTypeInfo.AddEnumValue("PlayArrow", global::VallaTix.Controls.PackIconMaterialDesignKind.PlayArrow);
                    userTypeInfo.AddEnumValue("Pause", global::VallaTix.Controls.PackIconMaterialDesignKind.Pause);
                    userTypeInfo.AddEnumValue("ClosedCaption", global::VallaTix.Controls.PackIconMaterialDesignKind.ClosedCaption);
                    userTypeInfo.AddEnumValue("Audiotrack", global::VallaTix.Controls.PackIconMaterialDesignKind.Audiotrack);
                    userTypeInfo.AddEnumValue("Stop", global::VallaTix.Controls.PackIconMaterialDesignKind.Stop);
                    userTypeInfo.AddEnumValue("SkipPrevious", global::VallaTix.Controls.PackIconMaterialDesignKind.SkipPrevious);
                    userTypeInfo.AddEnumValue("SkipNext", global::VallaTix.Controls.PackIconMaterialDesignKind.SkipNext);
                    userTypeInfo.AddEnumValue("FastRewind", global::VallaTix.Controls.PackIconMaterialDesignKind.FastRewind);
                    userTypeInfo.AddEnumValue("FastForward", global::VallaTix.Controls.PackIconMaterialDesignKind.FastForward);
                    userTypeInfo.AddEnumValue("AvTimer", global::VallaTix.Controls.PackIconMaterialDesignKind.AvTimer);
                    userTypeInfo.AddEnumValue("Repeat", global::VallaTix.Controls.PackIconMaterialDesignKind.Repeat);
                    // "AvTimer", "Forward5" and "Replay30" keep the exact casing and digits of the
                    // enum members. A lookup by label depends on that spelling.
                    userTypeInfo.AddEnumValue("RepeatOne", global::VallaTix.Controls.PackIconMaterialDesignKind.RepeatOne);
                    userTypeInfo.AddEnumValue("AspectRatio", global::VallaTix.Controls.PackIconMaterialDesignKind.AspectRatio);
                    userTypeInfo.AddEnumValue("Cast", global::VallaTix.Controls.PackIconMaterialDesignKind.Cast);
                    userTypeInfo.AddEnumValue("PictureInPicture", global::VallaTix.Controls.PackIconMaterialDesignKind.PictureInPicture);
                    userTypeInfo.AddEnumValue("PictureInPictureAlt", global::VallaTix.Controls.PackIconMaterialDesignKind.PictureInPictureAlt);
                    userTypeInfo.AddEnumValue("Fullscreen", global::VallaTix.Controls.PackIconMaterialDesignKind.Fullscreen);
                    userTypeInfo.AddEnumValue("History", global::VallaTix.Controls.PackIconMaterialDesignKind.History);
                    userTypeInfo.AddEnumValue("ClearAll", global::VallaTix.Controls.PackIconMaterialDesignKind.ClearAll);
                    userTypeInfo.AddEnumValue("VideoLibrary", global::VallaTix.Controls.PackIconMaterialDesignKind.VideoLibrary);
                    userTypeInfo.AddEnumValue("LibraryAdd", global::VallaTix.Controls.PackIconMaterialDesignKind.LibraryAdd);
                    userTypeInfo.AddEnumValue("PlaylistPlay", global::VallaTix.Controls.PackIconMaterialDesignKind.PlaylistPlay);
                    userTypeInfo.AddEnumValue("DeleteForever", global::VallaTix.Controls.PackIconMaterialDesignKind.DeleteForever);
                    userTypeInfo.AddEnumValue("ColorLens", global::VallaTix.Controls.PackIconMaterialDesignKind.ColorLens);
                    userTypeInfo.AddEnumValue("Keyboard", global::VallaTix.Controls.PackIconMaterialDesignKind.Keyboard);
                    userTypeInfo.AddEnumValue("Home", global::VallaTix.Controls.PackIconMaterialDesignKind.Home);
                    userTypeInfo.AddEnumValue("SpaceBar", global::VallaTix.Controls.PackIconMaterialDesignKind.SpaceBar);
                    userTypeInfo.AddEnumValue("Forward5", global::VallaTix.Controls.PackIconMaterialDesignKind.Forward5);
                    userTypeInfo.AddEnumValue("Replay5", global::VallaTix.Controls.PackIconMaterialDesignKind.Replay5);
                    userTypeInfo.AddEnumValue("Forward30", global::VallaTix.Controls.PackIconMaterialDesignKind.Forward30);
                    userTypeInfo.AddEnumValue("Replay30", global::VallaTix.Controls.PackIconMaterialDesignKind.Replay30);
                    userTypeInfo.AddEnumValue("RotateRight", global::VallaTix.Controls.PackIconMaterialDesignKind.RotateRight);
                    userTypeInfo.AddEnumValue("RotateLeft", global::VallaTix.Controls.PackIconMaterialDesignKind.RotateLeft);
                    userTypeInfo.AddEnumValue("ArrowUpward", global::VallaTix.Controls.PackIconMaterialDesignKind.ArrowUpward);
                    userTypeInfo.AddEnumValue("ArrowDownward", global::VallaTix.Controls.PackIconMaterialDesignKind.ArrowDownward);
                    userTypeInfo.AddEnumValue("ViewList", global::VallaTix.Controls.PackIconMaterialDesignKind.ViewList);
                    userTypeInfo.AddEnumValue("ViewComfy", global::VallaTix.Controls.PackIconMaterialDesignKind.ViewComfy);
                    userTypeInfo.AddEnumValue("Edit", global::VallaTix.Controls.PackIconMaterialDesignKind.Edit);
                    userTypeInfo.AddEnumValue("Heart", global::VallaTix.Controls.PackIconMaterialDesignKind.Heart);
                    userTypeInfo.AddEnumValue("HeartFill", global::VallaTix.Controls.PackIconMaterialDesignKind.HeartFill);
                    userTypeInfo.AddEnumValue("FavoriteStarFill", global::VallaTix.Controls.PackIconMaterialDesignKind.FavoriteStarFill);
                    userTypeInfo.AddEnumValue("Image", global::VallaTix.Controls.PackIconMaterialDesignKind.Image);
                    // Shuffle is the last of the 63 values registered for this enum. A value added
                    // to the enum but not listed here is absent from this description.
                    userTypeInfo.AddEnumValue("Shuffle", global::VallaTix.Controls.PackIconMaterialDesignKind.Shuffle);
                    // This is a local enum, so the local flag is set after all values are added.
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 18:
                {
                    // Uses the same System.ValueType base name as the value-type entries 8, 11 and
                    // 12. It is a stub-free entry with only an initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_18_Enum;
                    xamlType = userTypeInfo;
                    break;
                }
                case 19:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 20:
                {
                    // Converter-shaped entry: an "Object" base, an Activator, an initializer, the
                    // local flag and no members. Cases 43, 44, 56, 68, 114, 115, 118, 130 to 133
                    // and 150 repeat this exact shape.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_20_BoolToVisibilityConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_20_BoolToVisibilityConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 21:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.ContentControl, the same
                    // base name used by cases 45, 80, 151 and 164.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userTypeInfo.Activator = Activate_21_ScrollHeader;
                    userTypeInfo.StaticInitializer = StaticInitializer_21_ScrollHeader;
                    // Mode is this entry's only member name.
                    userTypeInfo.AddMemberName("Mode");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 22:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 23:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 24:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.GridView. The entry has
                    // six member names and the local flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.GridView"));
                    userTypeInfo.Activator = Activate_24_AdaptiveGridView;
                    userTypeInfo.StaticInitializer = StaticInitializer_24_AdaptiveGridView;
                    userTypeInfo.AddMemberName("DesiredWidth");
                    userTypeInfo.AddMemberName("ItemHeight");
                    userTypeInfo.AddMemberName("StretchContentForSingleRow");
                    userTypeInfo.AddMemberName("OneRowModeEnabled");
                    // ItemClickCommand is also registered on case 51. Each entry keeps its own
                    // member list, so the same name appears in both.
                    userTypeInfo.AddMemberName("ItemClickCommand");
                    userTypeInfo.AddMemberName("ItemWidth");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 25:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 26:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 27:
                {
                    // Passing null skips the base lookup entirely, so nothing above this entry is
                    // resolved. The same null base appears in cases 66, 99, 137, 155 and 183.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_27_ICommand;
                    // A stub with only an initializer. It has no Activator, in line with every
                    // other stub here.
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 28:
                {
                    // An "Object" base with a Duration member and no Activator, so the description
                    // holds member names but nothing to construct the type.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_28_ReorderGridAnimation;
                    userTypeInfo.AddMemberName("Duration");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 29:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 30:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.Control. The entry has an
                    // Activator and six members but no local flag, unlike the VallaTix controls.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userTypeInfo.Activator = Activate_30_ProgressRing;
                    userTypeInfo.StaticInitializer = StaticInitializer_30_ProgressRing;
                    userTypeInfo.AddMemberName("IsActive");
                    userTypeInfo.AddMemberName("IsIndeterminate");
                    userTypeInfo.AddMemberName("Maximum");
                    userTypeInfo.AddMemberName("Minimum");
                    // The TemplateSettings name is also registered on cases 91 and 151.
                    userTypeInfo.AddMemberName("TemplateSettings");
                    userTypeInfo.AddMemberName("Value");
                    xamlType = userTypeInfo;
                    break;
                }
                case 31:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 32:
                {
                    // A stub based on Microsoft.UI.Xaml.DependencyObject. Cases 102 and 162 share
                    // this shape: DependencyObject base, initializer, stub flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_32_ProgressRingTemplateSettings;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 33:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.UserControl, the base
                    // name shared by the template and view entries in cases 48, 51 to 54, 57, 58,
                    // 60 and 63.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_33_FluentGridView;
                    userTypeInfo.StaticInitializer = StaticInitializer_33_FluentGridView;
                    // The 27 AddMemberName calls here list the names this entry exposes, in the
                    // order written.
                    userTypeInfo.AddMemberName("SearchBox");
                    userTypeInfo.AddMemberName("MyGridView");
                    userTypeInfo.AddMemberName("IsLoading");
                    userTypeInfo.AddMemberName("ShowThumbnailSizeControl");
                    userTypeInfo.AddMemberName("MyItemsSource");
                    userTypeInfo.AddMemberName("MyTitle");
                    userTypeInfo.AddMemberName("MyDesiredWidth");
                    userTypeInfo.AddMemberName("MyItemHeight");
                    userTypeInfo.AddMemberName("MyItemTemplate");
                    userTypeInfo.AddMemberName("MyItemTemplateSelector");
                    userTypeInfo.AddMemberName("MyCustomHeader");
                    userTypeInfo.AddMemberName("MyCustomHeaderIcon");
                    userTypeInfo.AddMemberName("MyCustomViewControls");
                    userTypeInfo.AddMemberName("ItemsCount");
                    userTypeInfo.AddMemberName("IsGrouped");
                    userTypeInfo.AddMemberName("GroupedItemsSource");
                    userTypeInfo.AddMemberName("GroupedItemTemplate");
                    userTypeInfo.AddMemberName("RealizedContainerCount");
                    userTypeInfo.AddMemberName("ScrollOffset");
                    userTypeInfo.AddMemberName("ShowViewToggle");
                    userTypeInfo.AddMemberName("ShowSortControls");
                    userTypeInfo.AddMemberName("ShowRestoreViewButton");
                    userTypeInfo.AddMemberName("ToggleViewCommand");
                    userTypeInfo.AddMemberName("IsTitleEditable");
                    // The member names SortMode and SortDirection match the local enum entries in
                    // cases 39 and 40 by spelling only. Nothing in this method links them.
                    userTypeInfo.AddMemberName("SortMode");
                    userTypeInfo.AddMemberName("SortDirection");
                    userTypeInfo.AddMemberName("AvailableSortModes");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 34:
                {
                    // Cases 34 to 38 are five bare entries in a row.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 35:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 36:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 37:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 38:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 39:
                {
                    // A local enum with six values, Default through Custom, each label spelt as
                    // its member.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_39_SortMode;
                    userTypeInfo.AddEnumValue("Default", global::VallaTix.Helpers.SortMode.Default);
                    userTypeInfo.AddEnumValue("Added", global::VallaTix.Helpers.SortMode.Added);
                    userTypeInfo.AddEnumValue("Name", global::VallaTix.Helpers.SortMode.Name);
                    userTypeInfo.AddEnumValue("Date", global::VallaTix.Helpers.SortMode.Date);
                    userTypeInfo.AddEnumValue("Type", global::VallaTix.Helpers.SortMode.Type);
                    userTypeInfo.AddEnumValue("Custom", global::VallaTix.Helpers.SortMode.Custom);
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 40:
                {
                    // A local enum with exactly two values, Ascending and Descending.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_40_SortDirection;
                    userTypeInfo.AddEnumValue("Ascending", global::VallaTix.Helpers.SortDirection.Ascending);
                    userTypeInfo.AddEnumValue("Descending", global::VallaTix.Helpers.SortDirection.Descending);
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 41:
                {
                    // One of only two XamlUserType entries without a StaticInitializer. It is
                    // based on System.Array and flagged as both a stub and local.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Array"));
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 42:
                {
                    // An "Object"-based entry with only an initializer. Its
                    // StaticInitializer_42_Array name carries the same index-prefix rule as every
                    // other delegate.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_42_Array;
                    xamlType = userTypeInfo;
                    break;
                }
                case 43:
                {
                    // Converter-shaped entry, the same shape as case 20.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_43_NoVisibilityConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_43_NoVisibilityConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 44:
                {
                    // Converter-shaped entry, the same shape as case 20.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_44_TrainButtonVisibilityConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_44_TrainButtonVisibilityConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 45:
                {
                    // The base is resolved as ContentControl. There are seven members, including
                    // CornerRadius and Color, which are member names here and not the value-type
                    // entries of similar names.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userTypeInfo.Activator = Activate_45_DropShadowPanel;
                    userTypeInfo.StaticInitializer = StaticInitializer_45_DropShadowPanel;
                    userTypeInfo.AddMemberName("BlurRadius");
                    userTypeInfo.AddMemberName("ShadowOpacity");
                    userTypeInfo.AddMemberName("OffsetX");
                    userTypeInfo.AddMemberName("OffsetY");
                    userTypeInfo.AddMemberName("CornerRadius");
                    userTypeInfo.AddMemberName("IsShadowEnabled");
                    userTypeInfo.AddMemberName("Color");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 46:
                {
                    // A System.ValueType stub with only an initializer, the same shape as cases 12
                    // and 134.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_46_CornerRadius;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 47:
                {
                    // An "Object" base with two member names and no Activator, so it describes
                    // members but not how to create an instance.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_47_VisualExtensions;
                    userTypeInfo.AddMemberName("Opacity");
                    userTypeInfo.AddMemberName("NormalizedCenterPoint");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 48:
                {
                    // A UserControl-based entry with an Activator and two members, MyVideo and
                    // IgnoreCheckView.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_48_VideoTemplate;
                    userTypeInfo.StaticInitializer = StaticInitializer_48_VideoTemplate;
                    userTypeInfo.AddMemberName("MyVideo");
                    userTypeInfo.AddMemberName("IgnoreCheckView");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 49:
                {
                    // The base is looked up by its full name in
                    // CommunityToolkit.Mvvm.ComponentModel. Entries built on ObservableObject here
                    // are stubs without an Activator, except case 111.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_49_Video;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 50:
                {
                    // An "Object"-based entry with only an initializer, sitting between the
                    // ObservableObject-based entries and "Object" in the base chain.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_50_ObservableObject;
                    xamlType = userTypeInfo;
                    break;
                }
                case 51:
                {
                    // A UserControl-based entry with eleven member names.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_51_TrainView;
                    userTypeInfo.StaticInitializer = StaticInitializer_51_TrainView;
                    userTypeInfo.AddMemberName("IsLoading");
                    userTypeInfo.AddMemberName("MyItemsSource");
                    userTypeInfo.AddMemberName("MyTitle");
                    userTypeInfo.AddMemberName("MyKind");
                    userTypeInfo.AddMemberName("CustomGlyph");
                    userTypeInfo.AddMemberName("CustomColorHex");
                    userTypeInfo.AddMemberName("MyItemsCount");
                    userTypeInfo.AddMemberName("IsCollapsed");
                    // The two command member names below, ViewAllCommand and ScrollCommand, sit
                    // next to ItemClickCommand, which case 24 also registers.
                    userTypeInfo.AddMemberName("ViewAllCommand");
                    userTypeInfo.AddMemberName("ScrollCommand");
                    userTypeInfo.AddMemberName("ItemClickCommand");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 52:
                {
                    // A UserControl-based entry with one member, MyVideo. Cases 48, 57 and 60 also
                    // register a MyVideo member on their own entries.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_52_ExcludedFileTemplate;
                    userTypeInfo.StaticInitializer = StaticInitializer_52_ExcludedFileTemplate;
                    userTypeInfo.AddMemberName("MyVideo");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 53:
                {
                    // A UserControl-based entry with one member, FolderPath.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_53_ExcludedFolderTemplate;
                    userTypeInfo.StaticInitializer = StaticInitializer_53_ExcludedFolderTemplate;
                    userTypeInfo.AddMemberName("FolderPath");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 54:
                {
                    // A UserControl-based entry with one member, MyFolder, a name case 63 also
                    // registers.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_54_FolderTemplate;
                    userTypeInfo.StaticInitializer = StaticInitializer_54_FolderTemplate;
                    userTypeInfo.AddMemberName("MyFolder");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 55:
                {
                    // An ObservableObject-based stub, flagged local, with no Activator.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_55_Folder;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 56:
                {
                    // Converter-shaped entry, the same shape as case 20.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_56_NotEmptyToVisibilityConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_56_NotEmptyToVisibilityConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 57:
                {
                    // A UserControl-based entry with three members: MyVideo, IsPlaylist and
                    // HistoryDeleteCommand.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_57_HistoryTemplate;
                    userTypeInfo.StaticInitializer = StaticInitializer_57_HistoryTemplate;
                    userTypeInfo.AddMemberName("MyVideo");
                    userTypeInfo.AddMemberName("IsPlaylist");
                    userTypeInfo.AddMemberName("HistoryDeleteCommand");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 58:
                {
                    // A UserControl-based entry with one member, MyShortCut.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_58_KeyboardShortCutTemplate;
                    userTypeInfo.StaticInitializer = StaticInitializer_58_KeyboardShortCutTemplate;
                    userTypeInfo.AddMemberName("MyShortCut");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 59:
                {
                    // An "Object" base with the stub and local flags and no members. This is the
                    // one local stub in this method whose base is "Object".
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_59_KeyboardShortCut;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 60:
                {
                    // A UserControl-based entry with ViewModel and MyVideo members.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_60_PlaylistTemplate;
                    userTypeInfo.StaticInitializer = StaticInitializer_60_PlaylistTemplate;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.AddMemberName("MyVideo");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 61:
                {
                    // An ObservableObject-based local stub with only an initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_61_PlaylistTemplateViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 62:
                {
                    // An ObservableObject-based local stub with only an initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_62_FluentPlaybackItem;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 63:
                {
                    // A UserControl-based entry with four members, including LibraryFoldersPrivate
                    // and FolderRemoveCommand.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_63_VideoFolderTemplate;
                    userTypeInfo.StaticInitializer = StaticInitializer_63_VideoFolderTemplate;
                    userTypeInfo.AddMemberName("LibraryFoldersPrivate");
                    userTypeInfo.AddMemberName("MyFolder");
                    userTypeInfo.AddMemberName("ForceListView");
                    userTypeInfo.AddMemberName("FolderRemoveCommand");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 64:
                {
                    // The base name uses the CLR generic form: a backtick, the arity 1 and the
                    // type argument in angle brackets. The lookup must match that exact spelling,
                    // so it cannot be shortened.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<VallaTix.Models.IVideoFolder>"));
                    userTypeInfo.StaticInitializer = StaticInitializer_64_ObservableCollection;
                    // The collection-add delegate VectorAdd_64_ObservableCollection is attached,
                    // yet Activator stays unset, so this description can add items to an existing
                    // instance but cannot create one.
                    userTypeInfo.CollectionAdd = VectorAdd_64_ObservableCollection;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 65:
                {
                    // An "Object"-based entry with both an Activator and CollectionAdd. It is the
                    // only entry here that sets both a construction delegate and a collection-add
                    // delegate.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_65_Collection;
                    userTypeInfo.StaticInitializer = StaticInitializer_65_Collection;
                    userTypeInfo.CollectionAdd = VectorAdd_65_Collection;
                    xamlType = userTypeInfo;
                    break;
                }
                case 66:
                {
                    // Null base, two member names (Title and Thumbnail) and the local flag, with
                    // no Activator.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_66_IVideoFolder;
                    userTypeInfo.AddMemberName("Title");
                    userTypeInfo.AddMemberName("Thumbnail");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 67:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 68:
                {
                    // Converter-shaped entry, the same shape as case 20.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_68_BoolToChevronConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_68_BoolToChevronConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 69:
                {
                    // A UserControl-based entry with a single member named Group.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_69_VideoGroupTemplate;
                    userTypeInfo.StaticInitializer = StaticInitializer_69_VideoGroupTemplate;
                    userTypeInfo.AddMemberName("Group");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 70:
                {
                    // An ObservableObject-based local stub.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_70_VideoGroup;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 71:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.Page. There are eight
                    // members: ViewModel, five PlayerSecond and Playlist names, ShellFrame and
                    // IsTopMode.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.Activator = Activate_71_ShellPage;
                    userTypeInfo.StaticInitializer = StaticInitializer_71_ShellPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.AddMemberName("PlayerSecondGrid");
                    userTypeInfo.AddMemberName("PlayerSecondGridTitle");
                    userTypeInfo.AddMemberName("PlayerSecondGridIndex");
                    userTypeInfo.AddMemberName("PlayerSecondGridCount");
                    userTypeInfo.AddMemberName("PlayerPlaylistList");
                    userTypeInfo.AddMemberName("ShellFrame");
                    userTypeInfo.AddMemberName("IsTopMode");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 72:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 73:
                {
                    // An ObservableObject-based local stub.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_73_ShellViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 74:
                {
                    // Cases 74 to 76 are three bare entries.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 75:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 76:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 77:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Window. It is the only
                    // Window-based entry in this method, with an Activator, the local flag and no
                    // members.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                    userTypeInfo.Activator = Activate_77_MainWindow;
                    userTypeInfo.StaticInitializer = StaticInitializer_77_MainWindow;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 78:
                {
                    // Cases 78 and 79 are bare.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 79:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 80:
                {
                    // A ContentControl-based local entry with two members.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userTypeInfo.Activator = Activate_80_InAppNotification;
                    userTypeInfo.StaticInitializer = StaticInitializer_80_InAppNotification;
                    userTypeInfo.AddMemberName("AnimationDuration");
                    userTypeInfo.AddMemberName("ShowDismissButton");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 81:
                {
                    // Cases 81 to 83 are bare.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 82:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 83:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 84:
                {
                    // A System.ValueType entry with four member names, Left, Top, Right and
                    // Bottom, and no Activator, the same shape as case 8.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_84_Thickness;
                    userTypeInfo.AddMemberName("Left");
                    userTypeInfo.AddMemberName("Top");
                    userTypeInfo.AddMemberName("Right");
                    userTypeInfo.AddMemberName("Bottom");
                    xamlType = userTypeInfo;
                    break;
                }
                case 85:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.MediaTransportControls.
                    // This entry lists 24 member names, the most of any VallaTix type here after
                    // case 33.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.MediaTransportControls"));
                    userTypeInfo.Activator = Activate_85_FluentMtc;
                    userTypeInfo.StaticInitializer = StaticInitializer_85_FluentMtc;
                    userTypeInfo.AddMemberName("VolumeInternalBorder");
                    userTypeInfo.AddMemberName("VolumeIcon");
                    userTypeInfo.AddMemberName("ControlsFade");
                    userTypeInfo.AddMemberName("CloseButton");
                    userTypeInfo.AddMemberName("AddToPlaylistButton");
                    userTypeInfo.AddMemberName("GoToPlayerPageButton");
                    userTypeInfo.AddMemberName("FavoriteButton");
                    userTypeInfo.AddMemberName("RateButton");
                    userTypeInfo.AddMemberName("OpenFolderButton");
                    userTypeInfo.AddMemberName("DeleteButton");
                    userTypeInfo.AddMemberName("AudioDeviceFlyout");
                    userTypeInfo.AddMemberName("VolumeIndicator");
                    userTypeInfo.AddMemberName("ExtraControls");
                    userTypeInfo.AddMemberName("PipButton");
                    userTypeInfo.AddMemberName("VolumeIndicatorBorder");
                    userTypeInfo.AddMemberName("LoopButton");
                    userTypeInfo.AddMemberName("LoopIcon");
                    userTypeInfo.AddMemberName("CurrentDevices");
                    userTypeInfo.AddMemberName("CurrentTextBlock");
                    userTypeInfo.AddMemberName("OpenButton");
                    userTypeInfo.AddMemberName("Vr3DButton");
                    userTypeInfo.AddMemberName("Vr3DButtonText");
                    userTypeInfo.AddMemberName("FullWindowButton");
                    userTypeInfo.AddMemberName("MyCommandBar");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 86:
                {
                    // Cases 86 to 90 are five bare entries.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 87:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 88:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 89:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 90:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 91:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.Primitives.RangeBase.
                    // There are four members and no local flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                    userTypeInfo.Activator = Activate_91_ProgressBar;
                    userTypeInfo.StaticInitializer = StaticInitializer_91_ProgressBar;
                    userTypeInfo.AddMemberName("IsIndeterminate");
                    userTypeInfo.AddMemberName("ShowError");
                    userTypeInfo.AddMemberName("ShowPaused");
                    userTypeInfo.AddMemberName("TemplateSettings");
                    xamlType = userTypeInfo;
                    break;
                }
                case 92:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 93:
                {
                    // The same shape as case 15: FontIcon base, Activator, a Kind member and the
                    // local flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.FontIcon"));
                    userTypeInfo.Activator = Activate_93_PathIconMaterialDesign;
                    userTypeInfo.StaticInitializer = StaticInitializer_93_PathIconMaterialDesign;
                    userTypeInfo.AddMemberName("Kind");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 94:
                {
                    // An "Object"-based stub with CollectionAdd and no Activator, able to add to a
                    // list it is given but not to make one.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_94_List;
                    userTypeInfo.CollectionAdd = VectorAdd_94_List;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 95:
                {
                    // An "Object"-based entry with eight member names and no Activator, so it only
                    // describes instances supplied elsewhere.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_95_DeviceInformation;
                    userTypeInfo.AddMemberName("EnclosureLocation");
                    userTypeInfo.AddMemberName("Id");
                    userTypeInfo.AddMemberName("IsDefault");
                    userTypeInfo.AddMemberName("IsEnabled");
                    userTypeInfo.AddMemberName("Kind");
                    userTypeInfo.AddMemberName("Name");
                    userTypeInfo.AddMemberName("Pairing");
                    userTypeInfo.AddMemberName("Properties");
                    xamlType = userTypeInfo;
                    break;
                }
                case 96:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    // An "Object"-based stub with only an initializer.
                    userTypeInfo.StaticInitializer = StaticInitializer_96_EnclosureLocation;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 97:
                {
                    // A non-local enum from Windows.Devices.Enumeration with nine values, Unknown
                    // through DevicePanel.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_97_DeviceInformationKind;
                    userTypeInfo.AddEnumValue("Unknown", global::Windows.Devices.Enumeration.DeviceInformationKind.Unknown);
                    userTypeInfo.AddEnumValue("DeviceInterface", global::Windows.Devices.Enumeration.DeviceInformationKind.DeviceInterface);
                    userTypeInfo.AddEnumValue("DeviceContainer", global::Windows.Devices.Enumeration.DeviceInformationKind.DeviceContainer);
                    userTypeInfo.AddEnumValue("Device", global::Windows.Devices.Enumeration.DeviceInformationKind.Device);
                    userTypeInfo.AddEnumValue("DeviceInterfaceClass", global::Windows.Devices.Enumeration.DeviceInformationKind.DeviceInterfaceClass);
                    userTypeInfo.AddEnumValue("AssociationEndpoint", global::Windows.Devices.Enumeration.DeviceInformationKind.AssociationEndpoint);
                    userTypeInfo.AddEnumValue("AssociationEndpointContainer", global::Windows.Devices.Enumeration.DeviceInformationKind.AssociationEndpointContainer);
                    userTypeInfo.AddEnumValue("AssociationEndpointService", global::Windows.Devices.Enumeration.DeviceInformationKind.AssociationEndpointService);
                    userTypeInfo.AddEnumValue("DevicePanel", global::Windows.Devices.Enumeration.DeviceInformationKind.DevicePanel);
                    xamlType = userTypeInfo;
                    break;
                }
                case 98:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    // An "Object"-based stub with only an initializer.
                    userTypeInfo.StaticInitializer = StaticInitializer_98_DeviceInformationPairing;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 99:
                {
                    // Null base with the stub flag and only an initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_99_IReadOnlyDictionary;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 100:
                {
                    // Cases 100 and 101 are bare.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 101:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 102:
                {
                    // A DependencyObject-based stub, the same shape as case 32.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_102_ProgressBarTemplateSettings;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 103:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 104:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.PathIcon. It is local,
                    // with an Activator and no members.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PathIcon"));
                    userTypeInfo.Activator = Activate_104_VrGogglesIcon;
                    userTypeInfo.StaticInitializer = StaticInitializer_104_VrGogglesIcon;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 105:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 106:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.Button. It has an
                    // Activator and an initializer, with no members and no local flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"));
                    userTypeInfo.Activator = Activate_106_DropDownButton;
                    userTypeInfo.StaticInitializer = StaticInitializer_106_DropDownButton;
                    xamlType = userTypeInfo;
                    break;
                }
                case 107:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.ContentDialog, with an
                    // Activator and the local flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                    userTypeInfo.Activator = Activate_107_ExternalFolderGridDialog;
                    userTypeInfo.StaticInitializer = StaticInitializer_107_ExternalFolderGridDialog;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 108:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 109:
                {
                    // A Page-based local entry exposing one member, ViewModel. Cases 112, 148 and
                    // several others register the same member name on their own entries.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.Activator = Activate_109_HistoryPage;
                    userTypeInfo.StaticInitializer = StaticInitializer_109_HistoryPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 110:
                {
                    // The base is requested as VallaTix.ViewModels.HomeHistoryViewModel, which is
                    // itself ObservableObject-based. A lookup of this entry therefore pulls in a
                    // two-step base chain before it returns.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("VallaTix.ViewModels.HomeHistoryViewModel"));
                    userTypeInfo.StaticInitializer = StaticInitializer_110_HistoryViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 111:
                {
                    // The one ObservableObject-based entry with an Activator and without the stub
                    // flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userTypeInfo.Activator = Activate_111_HomeHistoryViewModel;
                    userTypeInfo.StaticInitializer = StaticInitializer_111_HomeHistoryViewModel;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 112:
                {
                    // A Page-based local entry with a ViewModel member.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.Activator = Activate_112_HomePage;
                    userTypeInfo.StaticInitializer = StaticInitializer_112_HomePage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 113:
                {
                    // Also based on VallaTix.ViewModels.HomeHistoryViewModel, like case 110, so
                    // both share the same base lookup.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("VallaTix.ViewModels.HomeHistoryViewModel"));
                    userTypeInfo.StaticInitializer = StaticInitializer_113_HomeViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 114:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    // Converter-shaped entry, the same shape as case 20.
                    userTypeInfo.Activator = Activate_114_ShuffleWeightToVisibilityConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_114_ShuffleWeightToVisibilityConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 115:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    // Converter-shaped entry, the same shape as case 20.
                    userTypeInfo.Activator = Activate_115_ShuffleWeightToTextConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_115_ShuffleWeightToTextConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 116:
                {
                    // A Page-based local entry with ViewModel and IsFullScreen members.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.Activator = Activate_116_MusicPage;
                    userTypeInfo.StaticInitializer = StaticInitializer_116_MusicPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.AddMemberName("IsFullScreen");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 117:
                {
                    // An ObservableObject-based local stub.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_117_MusicViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 118:
                {
                    // Converter-shaped entry, the same shape as case 20.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_118_PlusOneConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_118_PlusOneConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 119:
                {
                    // An "Object"-based entry with one member, Behaviors, and no Activator or
                    // local flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_119_Interaction;
                    userTypeInfo.AddMemberName("Behaviors");
                    xamlType = userTypeInfo;
                    break;
                }
                case 120:
                {
                    // The base is resolved as Microsoft.UI.Xaml.DependencyObjectCollection. It is
                    // a stub with CollectionAdd, the same shape as case 125.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObjectCollection"));
                    userTypeInfo.StaticInitializer = StaticInitializer_120_BehaviorCollection;
                    userTypeInfo.CollectionAdd = VectorAdd_120_BehaviorCollection;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 121:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 122:
                {
                    // The base is resolved as Microsoft.Xaml.Interactivity.Trigger, with an
                    // Activator and two member names.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.Xaml.Interactivity.Trigger"));
                    userTypeInfo.Activator = Activate_122_EventTriggerBehavior;
                    userTypeInfo.StaticInitializer = StaticInitializer_122_EventTriggerBehavior;
                    // The content property is named with its declaring type, Trigger, and not this
                    // entry's own type. Child elements written directly inside this element are
                    // routed to Actions. The string must name the declaring type, so it matches
                    // case 123 exactly.
                    userTypeInfo.SetContentPropertyName("Microsoft.Xaml.Interactivity.Trigger.Actions");
                    userTypeInfo.AddMemberName("EventName");
                    userTypeInfo.AddMemberName("SourceObject");
                    xamlType = userTypeInfo;
                    break;
                }
                case 123:
                {
                    // The base is resolved as Microsoft.Xaml.Interactivity.Behavior. The entry
                    // declares the Actions member that both it and case 122 use as their content
                    // property.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.Xaml.Interactivity.Behavior"));
                    userTypeInfo.StaticInitializer = StaticInitializer_123_Trigger;
                    userTypeInfo.SetContentPropertyName("Microsoft.Xaml.Interactivity.Trigger.Actions");
                    userTypeInfo.AddMemberName("Actions");
                    xamlType = userTypeInfo;
                    break;
                }
                case 124:
                {
                    // The base is resolved as Microsoft.UI.Xaml.DependencyObject, with one member,
                    // AssociatedObject, and no Activator.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_124_Behavior;
                    userTypeInfo.AddMemberName("AssociatedObject");
                    xamlType = userTypeInfo;
                    break;
                }
                case 125:
                {
                    // A DependencyObjectCollection-based stub with CollectionAdd, the same shape
                    // as case 120.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObjectCollection"));
                    userTypeInfo.StaticInitializer = StaticInitializer_125_ActionCollection;
                    userTypeInfo.CollectionAdd = VectorAdd_125_ActionCollection;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 126:
                {
                    // A DependencyObject-based entry with an Activator and five member names: the
                    // command, its parameter and three input-converter settings.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.Activator = Activate_126_InvokeCommandAction;
                    userTypeInfo.StaticInitializer = StaticInitializer_126_InvokeCommandAction;
                    userTypeInfo.AddMemberName("Command");
                    userTypeInfo.AddMemberName("CommandParameter");
                    userTypeInfo.AddMemberName("InputConverter");
                    userTypeInfo.AddMemberName("InputConverterParameter");
                    userTypeInfo.AddMemberName("InputConverterLanguage");
                    xamlType = userTypeInfo;
                    break;
                }
                case 127:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 128:
                {
                    // A Page-based local entry with six members: ViewModel and five boolean-style
                    // mode names.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.Activator = Activate_128_PlayerPage;
                    userTypeInfo.StaticInitializer = StaticInitializer_128_PlayerPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.AddMemberName("IsFullScreen");
                    userTypeInfo.AddMemberName("IsAudioMode");
                    userTypeInfo.AddMemberName("IsImageMode");
                    userTypeInfo.AddMemberName("IsWebMediaActive");
                    userTypeInfo.AddMemberName("IsImageSlideshowActive");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 129:
                {
                    // An ObservableObject-based local stub.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_129_PlayerViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 130:
                {
                    // Converter-shaped entry, the same shape as case 20.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_130_InverseBoolToVisibilityConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_130_InverseBoolToVisibilityConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 131:
                {
                    // Cases 131 to 133 are three converter-shaped entries in a row, each with its
                    // own Activator and initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_131_BoolToProBadgeBackgroundConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_131_BoolToProBadgeBackgroundConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 132:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_132_BoolToProBadgeBorderConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_132_BoolToProBadgeBorderConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 133:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_133_BoolToProBadgeForegroundConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_133_BoolToProBadgeForegroundConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 134:
                {
                    // A System.ValueType stub with only an initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_134_Byte;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 135:
                {
                    // The base is resolved as Control. It has an Activator and 19 member names,
                    // not local.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userTypeInfo.Activator = Activate_135_NumberBox;
                    userTypeInfo.StaticInitializer = StaticInitializer_135_NumberBox;
                    userTypeInfo.AddMemberName("Minimum");
                    userTypeInfo.AddMemberName("Maximum");
                    userTypeInfo.AddMemberName("SmallChange");
                    userTypeInfo.AddMemberName("SpinButtonPlacementMode");
                    userTypeInfo.AddMemberName("Value");
                    userTypeInfo.AddMemberName("AcceptsExpression");
                    userTypeInfo.AddMemberName("Description");
                    userTypeInfo.AddMemberName("Header");
                    userTypeInfo.AddMemberName("HeaderTemplate");
                    userTypeInfo.AddMemberName("IsWrapEnabled");
                    userTypeInfo.AddMemberName("LargeChange");
                    userTypeInfo.AddMemberName("NumberFormatter");
                    userTypeInfo.AddMemberName("PlaceholderText");
                    userTypeInfo.AddMemberName("PreventKeyboardDisplayOnProgrammaticFocus");
                    userTypeInfo.AddMemberName("SelectionFlyout");
                    userTypeInfo.AddMemberName("SelectionHighlightColor");
                    userTypeInfo.AddMemberName("Text");
                    userTypeInfo.AddMemberName("TextReadingOrder");
                    userTypeInfo.AddMemberName("ValidationMode");
                    xamlType = userTypeInfo;
                    break;
                }
                case 136:
                {
                    // A non-local enum with three values: Hidden, Compact and Inline.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_136_NumberBoxSpinButtonPlacementMode;
                    userTypeInfo.AddEnumValue("Hidden", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Hidden);
                    userTypeInfo.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Compact);
                    userTypeInfo.AddEnumValue("Inline", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline);
                    xamlType = userTypeInfo;
                    break;
                }
                case 137:
                {
                    // Null base with the stub flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_137_INumberFormatter2;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 138:
                {
                    // Cases 138 to 140 are bare.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 139:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 140:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 141:
                {
                    // A non-local enum with two values.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_141_NumberBoxValidationMode;
                    userTypeInfo.AddEnumValue("InvalidInputOverwritten", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.InvalidInputOverwritten);
                    userTypeInfo.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.Disabled);
                    xamlType = userTypeInfo;
                    break;
                }
                case 142:
                {
                    // The base is resolved as Microsoft.UI.Xaml.FrameworkElement, with an
                    // Activator and five members including CoreWebView2 and Source.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                    userTypeInfo.Activator = Activate_142_WebView2;
                    userTypeInfo.StaticInitializer = StaticInitializer_142_WebView2;
                    userTypeInfo.AddMemberName("DefaultBackgroundColor");
                    userTypeInfo.AddMemberName("CanGoBack");
                    userTypeInfo.AddMemberName("CanGoForward");
                    userTypeInfo.AddMemberName("CoreWebView2");
                    userTypeInfo.AddMemberName("Source");
                    xamlType = userTypeInfo;
                    break;
                }
                case 143:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 144:
                {
                    // An "Object"-based stub with only an initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_144_CoreWebView2;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 145:
                {
                    // An "Object"-based stub with only an initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_145_Uri;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 146:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.Panel. It is local, with
                    // an Activator and five layout member names.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                    userTypeInfo.Activator = Activate_146_UniformGrid;
                    userTypeInfo.StaticInitializer = StaticInitializer_146_UniformGrid;
                    userTypeInfo.AddMemberName("MinItemWidth");
                    userTypeInfo.AddMemberName("ColumnSpacing");
                    userTypeInfo.AddMemberName("RowSpacing");
                    userTypeInfo.AddMemberName("Columns");
                    userTypeInfo.AddMemberName("Rows");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 147:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 148:
                {
                    // A Page-based local entry with a ViewModel member.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.Activator = Activate_148_SettingsPage;
                    userTypeInfo.StaticInitializer = StaticInitializer_148_SettingsPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 149:
                {
                    // An ObservableObject-based local stub.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_149_SettingsViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 150:
                {
                    // Converter-shaped entry, the same shape as case 20.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_150_BoolToBackVisibileConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_150_BoolToBackVisibileConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 151:
                {
                    // The base is resolved as ContentControl. There are 37 member names and no
                    // local flag. The list registers both MenuItems and MenuItemsSource, and both
                    // FooterMenuItems and FooterMenuItemsSource, as separate names.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userTypeInfo.Activator = Activate_151_NavigationView;
                    userTypeInfo.StaticInitializer = StaticInitializer_151_NavigationView;
                    userTypeInfo.AddMemberName("PaneDisplayMode");
                    userTypeInfo.AddMemberName("IsPaneOpen");
                    userTypeInfo.AddMemberName("AlwaysShowHeader");
                    userTypeInfo.AddMemberName("IsBackButtonVisible");
                    userTypeInfo.AddMemberName("IsBackEnabled");
                    userTypeInfo.AddMemberName("IsPaneToggleButtonVisible");
                    userTypeInfo.AddMemberName("IsSettingsVisible");
                    userTypeInfo.AddMemberName("OpenPaneLength");
                    userTypeInfo.AddMemberName("CompactPaneLength");
                    userTypeInfo.AddMemberName("CompactModeThresholdWidth");
                    userTypeInfo.AddMemberName("ExpandedModeThresholdWidth");
                    userTypeInfo.AddMemberName("PaneHeader");
                    userTypeInfo.AddMemberName("MenuItems");
                    userTypeInfo.AddMemberName("FooterMenuItems");
                    userTypeInfo.AddMemberName("AutoSuggestBox");
                    userTypeInfo.AddMemberName("ContentOverlay");
                    userTypeInfo.AddMemberName("DisplayMode");
                    userTypeInfo.AddMemberName("FooterMenuItemsSource");
                    userTypeInfo.AddMemberName("Header");
                    userTypeInfo.AddMemberName("HeaderTemplate");
                    userTypeInfo.AddMemberName("IsPaneVisible");
                    userTypeInfo.AddMemberName("IsTitleBarAutoPaddingEnabled");
                    userTypeInfo.AddMemberName("MenuItemContainerStyle");
                    userTypeInfo.AddMemberName("MenuItemContainerStyleSelector");
                    userTypeInfo.AddMemberName("MenuItemTemplate");
                    userTypeInfo.AddMemberName("MenuItemTemplateSelector");
                    userTypeInfo.AddMemberName("MenuItemsSource");
                    userTypeInfo.AddMemberName("OverflowLabelMode");
                    userTypeInfo.AddMemberName("PaneCustomContent");
                    userTypeInfo.AddMemberName("PaneFooter");
                    userTypeInfo.AddMemberName("PaneTitle");
                    userTypeInfo.AddMemberName("PaneToggleButtonStyle");
                    userTypeInfo.AddMemberName("SelectedItem");
                    userTypeInfo.AddMemberName("SelectionFollowsFocus");
                    userTypeInfo.AddMemberName("SettingsItem");
                    userTypeInfo.AddMemberName("ShoulderNavigationEnabled");
                    userTypeInfo.AddMemberName("TemplateSettings");
                    xamlType = userTypeInfo;
                    break;
                }
                case 152:
                {
                    // A non-local enum with five values, Auto through LeftMinimal.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_152_NavigationViewPaneDisplayMode;
                    userTypeInfo.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto);
                    userTypeInfo.AddEnumValue("Left", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left);
                    userTypeInfo.AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top);
                    userTypeInfo.AddEnumValue("LeftCompact", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact);
                    userTypeInfo.AddEnumValue("LeftMinimal", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal);
                    xamlType = userTypeInfo;
                    break;
                }
                case 153:
                {
                    // A non-local enum with three values.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_153_NavigationViewBackButtonVisible;
                    userTypeInfo.AddEnumValue("Collapsed", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed);
                    userTypeInfo.AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible);
                    userTypeInfo.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto);
                    xamlType = userTypeInfo;
                    break;
                }
                case 154:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 155:
                {
                    // Null base, a stub with CollectionAdd, the same shape as case 183. The two
                    // differ only in index and delegate names.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_155_IList;
                    userTypeInfo.CollectionAdd = VectorAdd_155_IList;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 156:
                {
                    // A non-local enum with three values.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_156_NavigationViewDisplayMode;
                    userTypeInfo.AddEnumValue("Minimal", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal);
                    userTypeInfo.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact);
                    userTypeInfo.AddEnumValue("Expanded", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded);
                    xamlType = userTypeInfo;
                    break;
                }
                case 157:
                {
                    // Cases 157 and 158 are bare.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 158:
                {
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 159:
                {
                    // A non-local enum with two values.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_159_NavigationViewOverflowLabelMode;
                    userTypeInfo.AddEnumValue("MoreLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel);
                    userTypeInfo.AddEnumValue("NoLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel);
                    xamlType = userTypeInfo;
                    break;
                }
                case 160:
                {
                    // A non-local enum with two values.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_160_NavigationViewSelectionFollowsFocus;
                    userTypeInfo.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled);
                    userTypeInfo.AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled);
                    xamlType = userTypeInfo;
                    break;
                }
                case 161:
                {
                    // A non-local enum with three values.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_161_NavigationViewShoulderNavigationEnabled;
                    userTypeInfo.AddEnumValue("WhenSelectionFollowsFocus", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus);
                    userTypeInfo.AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always);
                    userTypeInfo.AddEnumValue("Never", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never);
                    xamlType = userTypeInfo;
                    break;
                }
                case 162:
                {
                    // A DependencyObject-based stub, the same shape as cases 32 and 102.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_162_NavigationViewTemplateSettings;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 163:
                {
                    // The base is resolved as Microsoft.UI.Xaml.Controls.NavigationViewItemBase,
                    // the same base name as case 172. It has an Activator and nine members.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                    userTypeInfo.Activator = Activate_163_NavigationViewItem;
                    userTypeInfo.StaticInitializer = StaticInitializer_163_NavigationViewItem;
                    userTypeInfo.AddMemberName("Icon");
                    userTypeInfo.AddMemberName("SelectsOnInvoked");
                    userTypeInfo.AddMemberName("CompactPaneLength");
                    userTypeInfo.AddMemberName("HasUnrealizedChildren");
                    userTypeInfo.AddMemberName("InfoBadge");
                    userTypeInfo.AddMemberName("IsChildSelected");
                    userTypeInfo.AddMemberName("IsExpanded");
                    userTypeInfo.AddMemberName("MenuItems");
                    userTypeInfo.AddMemberName("MenuItemsSource");
                    xamlType = userTypeInfo;
                    break;
                }
                case 164:
                {
                    // The base is resolved as ContentControl, with one member, IsSelected, and no
                    // Activator.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userTypeInfo.StaticInitializer = StaticInitializer_164_NavigationViewItemBase;
                    userTypeInfo.AddMemberName("IsSelected");
                    xamlType = userTypeInfo;
                    break;
                }
                case 165:
                {
                    // Bare entry.
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;
                }
                case 166:
                {
                    // A Control-based stub with only an initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userTypeInfo.StaticInitializer = StaticInitializer_166_InfoBadge;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 167:
                {
                    // An "Object"-based local entry with an Activator and one member, NavigateTo.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_167_NavHelper;
                    userTypeInfo.StaticInitializer = StaticInitializer_167_NavHelper;
                    userTypeInfo.AddMemberName("NavigateTo");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 168:
                {
                    // The base is resolved as System.Reflection.MemberInfo. This is a stub with no
                    // Activator.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Reflection.MemberInfo"));
                    userTypeInfo.StaticInitializer = StaticInitializer_168_Type;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 169:
                {
                    // An "Object"-based entry with only an initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_169_MemberInfo;
                    xamlType = userTypeInfo;
                    break;
                }
                case 170:
                {
                    // A Page-based local entry with one member, CurrentGalleryName.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.Activator = Activate_170_TestGalleryPage;
                    userTypeInfo.StaticInitializer = StaticInitializer_170_TestGalleryPage;
                    userTypeInfo.AddMemberName("CurrentGalleryName");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 171:
                {
                    // A Page-based local entry with an Activator and no members.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.Activator = Activate_171_VrCinemaPage;
                    userTypeInfo.StaticInitializer = StaticInitializer_171_VrCinemaPage;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 172:
                {
                    // Based on NavigationViewItemBase with an Activator and no members or local
                    // flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                    userTypeInfo.Activator = Activate_172_NavigationViewItemSeparator;
                    userTypeInfo.StaticInitializer = StaticInitializer_172_NavigationViewItemSeparator;
                    xamlType = userTypeInfo;
                    break;
                }
                case 173:
                {
                    // The base name is a LibVLCSharp generic written with backtick arity and its
                    // type argument. Resolving it starts a chain: that base names VideoViewBase
                    // (case 174's base), which names Control (case 175's base).
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("LibVLCSharp.Platforms.Windows.VideoView`1<LibVLCSharp.Platforms.Windows.InitializedEventArgs>"));
                    userTypeInfo.Activator = Activate_173_VideoView;
                    userTypeInfo.StaticInitializer = StaticInitializer_173_VideoView;
                    xamlType = userTypeInfo;
                    break;
                }
                case 174:
                {
                    // Based on LibVLCSharp.Platforms.Windows.VideoViewBase, with only an
                    // initializer and no Activator.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("LibVLCSharp.Platforms.Windows.VideoViewBase"));
                    userTypeInfo.StaticInitializer = StaticInitializer_174_VideoView;
                    xamlType = userTypeInfo;
                    break;
                }
                case 175:
                {
                    // Based on Control, with three member names: SwapChainOptions, MediaPlayer and
                    // AlphaMode.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userTypeInfo.StaticInitializer = StaticInitializer_175_VideoViewBase;
                    userTypeInfo.AddMemberName("SwapChainOptions");
                    userTypeInfo.AddMemberName("MediaPlayer");
                    userTypeInfo.AddMemberName("AlphaMode");
                    xamlType = userTypeInfo;
                    break;
                }
                case 176:
                {
                    // The second of the two XamlUserType entries without a StaticInitializer. It
                    // is System.Array-based with the stub flag but, unlike case 41, no local flag.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Array"));
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 177:
                {
                    // The base is resolved as LibVLCSharp.Shared.Internal. It is a stub with only
                    // an initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("LibVLCSharp.Shared.Internal"));
                    userTypeInfo.StaticInitializer = StaticInitializer_177_MediaPlayer;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
                case 178:
                {
                    // An "Object"-based entry with only an initializer.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_178_Internal;
                    xamlType = userTypeInfo;
                    break;
                }
                case 179:
                {
                    // A non-local enum from SharpDX.DXGI with four values.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_179_AlphaMode;
                    userTypeInfo.AddEnumValue("Unspecified", global::SharpDX.DXGI.AlphaMode.Unspecified);
                    userTypeInfo.AddEnumValue("Premultiplied", global::SharpDX.DXGI.AlphaMode.Premultiplied);
                    userTypeInfo.AddEnumValue("Straight", global::SharpDX.DXGI.AlphaMode.Straight);
                    userTypeInfo.AddEnumValue("Ignore", global::SharpDX.DXGI.AlphaMode.Ignore);
                    xamlType = userTypeInfo;
                    break;
                }
                case 180:
                {
                    // ContentDialog-based and local like case 107, but only an initializer is
                    // attached, with no Activator.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                    userTypeInfo.StaticInitializer = StaticInitializer_180_VolumeDialog;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 181:
                {
                    // A Page-based local entry with an Activator and no members.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.Activator = Activate_181_WebMediaViewerPage;
                    userTypeInfo.StaticInitializer = StaticInitializer_181_WebMediaViewerPage;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                    break;
                }
                case 182:
                {
                    // A DependencyObject-based entry with an Activator and seven member names.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.Activator = Activate_182_TreeViewNode;
                    userTypeInfo.StaticInitializer = StaticInitializer_182_TreeViewNode;
                    userTypeInfo.AddMemberName("Children");
                    userTypeInfo.AddMemberName("Content");
                    userTypeInfo.AddMemberName("Depth");
                    userTypeInfo.AddMemberName("HasChildren");
                    userTypeInfo.AddMemberName("HasUnrealizedChildren");
                    userTypeInfo.AddMemberName("IsExpanded");
                    userTypeInfo.AddMemberName("Parent");
                    // SetIsBindable is called only in this case within this method.
                    userTypeInfo.SetIsBindable();
                    xamlType = userTypeInfo;
                    break;
                }
                case 183:
                {
                    // Null base, a stub with CollectionAdd, built like case 155 but under its own
                    // index and delegate names.
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_183_IList;
                    userTypeInfo.CollectionAdd = VectorAdd_183_IList;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                    break;
                }
            }
            // Returns the one description built by the matched case, or null when no case matched
            // the index.
            return xamlType;
        }
    }
}
