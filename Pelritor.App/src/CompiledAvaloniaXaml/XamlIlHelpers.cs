/*
 * Builds and caches one property descriptor for each view-model property used here. Each
 * descriptor pairs a property name with a getter lambda, an optional setter lambda and the
 * declared property type. Every accessor follows the same lazy pattern: the first call creates a
 * ClrPropertyInfo and stores it in the accessor's own static field, and later calls return that
 * stored object. Getters and setters cast the untyped context object to one specific class or
 * interface, so a descriptor only works against instances of that type. Descriptors built with a
 * null setter can only be read; the others cast the incoming value and write it back into the view
 * model.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Controls;
using Pelritor.App.ViewModels;
using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// Runtime helpers for XAML bindings compiled during build.
    /// </summary>
    static partial class XamlIlHelpers
    {
        /// <summary>
        /// Holds the Name descriptor for ConnectFileItemViewModel once it has been built, and stays
        /// null until the accessor below first runs; each accessor in this class pairs with a field
        /// of its own like this.
        /// </summary>
        static IPropertyInfo? connectFileNameInfo;
        /// <summary>
        /// Returns the cached Name descriptor, creating it on first use. The getter casts the
        /// context to ConnectFileItemViewModel, so passing any other object throws
        /// InvalidCastException when a value is read, not when the descriptor is built.
        /// </summary>
        public static IPropertyInfo Binding_6_11_f7()
        {
            // The early return makes every call after the first hand back the identical instance
            // instead of allocating a new descriptor each time.
            if (connectFileNameInfo is not null) {
                return connectFileNameInfo;
            }
            // The third argument is the setter, and passing null leaves the descriptor with no
            // write path, so Name can be read through it but not assigned.
            connectFileNameInfo = new ClrPropertyInfo(
                "Name",
                static _ctx => (((Pelritor.App.ViewModels.ConnectFileItemViewModel)_ctx).Name),
                null
                , typeof(string));
            // Returns the instance just stored in the field, so the first caller and all later
            // callers receive the same object.
            return connectFileNameInfo;
        }
        static IPropertyInfo? connectFileSizeTextInfo;
        /// <summary>
        /// Follows the same lazy pattern for the read-only SizeText string. The typeof(string)
        /// argument is the type the descriptor reports, regardless of the runtime value, which may
        /// still be null.
        /// </summary>
        public static IPropertyInfo Binding_6_30_f7()
        {
            if (connectFileSizeTextInfo is not null) {
                return connectFileSizeTextInfo;
            }
            connectFileSizeTextInfo = new ClrPropertyInfo(
                "SizeText",
                static _ctx => (((Pelritor.App.ViewModels.ConnectFileItemViewModel)_ctx).SizeText),
                null
                , typeof(string));
            return connectFileSizeTextInfo;
        }
        static IPropertyInfo? connectFileSenderTextInfo;
        /// <summary>
        /// Builds a read-only descriptor for SenderText on the same file item class as Name and
        /// SizeText, using a separate cached field.
        /// </summary>
        public static IPropertyInfo Binding_7_30_f7()
        {
            if (connectFileSenderTextInfo is not null) {
                return connectFileSenderTextInfo;
            }
            connectFileSenderTextInfo = new ClrPropertyInfo(
                "SenderText",
                static _ctx => (((Pelritor.App.ViewModels.ConnectFileItemViewModel)_ctx).SenderText),
                null
                , typeof(string));
            return connectFileSenderTextInfo;
        }
        static IPropertyInfo? connectItemCountTextInfo;
        /// <summary>
        /// This is the first descriptor here with a setter. The lambda casts the incoming object to
        /// string and assigns it to PelritorConnectViewModel.ItemCountText. A null value passes the
        /// cast and is stored as null; a boxed int or any other non-string value throws
        /// InvalidCastException.
        /// </summary>
        public static IPropertyInfo Binding_13_4_f1()
        {
            if (connectItemCountTextInfo is not null) {
                return connectItemCountTextInfo;
            }
            connectItemCountTextInfo = new ClrPropertyInfo(
                "ItemCountText",
                static _ctx => (((Pelritor.App.ViewModels.PelritorConnectViewModel)_ctx).ItemCountText),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.PelritorConnectViewModel)_ctx).ItemCountText = (string)_value
                , typeof(string));
            return connectItemCountTextInfo;
        }
        static IPropertyInfo? connectIsQrOverlayVisibleInfo;
        /// <summary>
        /// The setter unboxes the value to bool. A boxed true sets IsQrOverlayVisible to true,
        /// while a null value throws NullReferenceException because null can't be unboxed to a
        /// value type. Reads box the bool back into an object.
        /// </summary>
        public static IPropertyInfo Binding_17_23_f1()
        {
            if (connectIsQrOverlayVisibleInfo is not null) {
                return connectIsQrOverlayVisibleInfo;
            }
            connectIsQrOverlayVisibleInfo = new ClrPropertyInfo(
                "IsQrOverlayVisible",
                static _ctx => (((Pelritor.App.ViewModels.PelritorConnectViewModel)_ctx).IsQrOverlayVisible),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.PelritorConnectViewModel)_ctx).IsQrOverlayVisible = (bool)_value
                , typeof(bool));
            return connectIsQrOverlayVisibleInfo;
        }
        static IPropertyInfo? connectCloseQrOverlayCommandInfo;
        /// <summary>
        /// Exposes the command read-only. The declared type is the IRelayCommand interface, so the
        /// descriptor reports that interface rather than the runtime class of the command object.
        /// </summary>
        public static IPropertyInfo Binding_18_46_f1()
        {
            if (connectCloseQrOverlayCommandInfo is not null) {
                return connectCloseQrOverlayCommandInfo;
            }
            connectCloseQrOverlayCommandInfo = new ClrPropertyInfo(
                "CloseQrOverlayCommand",
                static _ctx => (((Pelritor.App.ViewModels.PelritorConnectViewModel)_ctx).CloseQrOverlayCommand),
                null
                , typeof(CommunityToolkit.Mvvm.Input.IRelayCommand));
            return connectCloseQrOverlayCommandInfo;
        }
        static IPropertyInfo? galleryOpenFormCommandInfo;
        /// <summary>
        /// OpenFormCommand is declared as IAsyncRelayCommand, which is the asynchronous command
        /// interface, and it is read-only like every command descriptor in this class.
        /// </summary>
        public static IPropertyInfo Binding_7_287()
        {
            if (galleryOpenFormCommandInfo is not null) {
                return galleryOpenFormCommandInfo;
            }
            galleryOpenFormCommandInfo = new ClrPropertyInfo(
                "OpenFormCommand",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).OpenFormCommand),
                null
                , typeof(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand));
            return galleryOpenFormCommandInfo;
        }
        static IPropertyInfo? gallerySaveCommandInfo;
        /// <summary>
        /// Builds a read-only SaveCommand descriptor on GalleryExportViewModel with the same
        /// IAsyncRelayCommand type as OpenFormCommand.
        /// </summary>
        public static IPropertyInfo Binding_7_335()
        {
            if (gallerySaveCommandInfo is not null) {
                return gallerySaveCommandInfo;
            }
            gallerySaveCommandInfo = new ClrPropertyInfo(
                "SaveCommand",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).SaveCommand),
                null
                , typeof(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand));
            return gallerySaveCommandInfo;
        }
        static IPropertyInfo? galleryPresetsInfo;
        /// <summary>
        /// The getter hands back the collection object itself. Replacing the collection has to
        /// happen in the view model, while additions and removals inside it are still announced by
        /// ObservableCollection's own change events.
        /// </summary>
        public static IPropertyInfo Binding_17_36_f1()
        {
            if (galleryPresetsInfo is not null) {
                return galleryPresetsInfo;
            }
            galleryPresetsInfo = new ClrPropertyInfo(
                "Presets",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).Presets),
                null
                , typeof(System.Collections.ObjectModel.ObservableCollection<Pelritor.App.ViewModels.GalleryExportChoice>));
            return galleryPresetsInfo;
        }
        static IPropertyInfo? galleryChoiceIsChosenInfo;
        /// <summary>
        /// The context here is a single GalleryExportChoice item rather than
        /// GalleryExportViewModel. The setter writes IsChosen back and follows the same unboxing
        /// rule as the other bool setters, so a null value throws.
        /// </summary>
        public static IPropertyInfo Binding_12_51_f7()
        {
            if (galleryChoiceIsChosenInfo is not null) {
                return galleryChoiceIsChosenInfo;
            }
            galleryChoiceIsChosenInfo = new ClrPropertyInfo(
                "IsChosen",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportChoice)_ctx).IsChosen),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.GalleryExportChoice)_ctx).IsChosen = (bool)_value
                , typeof(bool));
            return galleryChoiceIsChosenInfo;
        }
        static IPropertyInfo? galleryChoiceNameInfo;
        /// <summary>
        /// This descriptor shares the name Name with the ConnectFileItemViewModel one, but it is a
        /// separate cached object because its getter casts to a different class. Using one in place
        /// of the other fails with InvalidCastException.
        /// </summary>
        public static IPropertyInfo Binding_13_33_f7()
        {
            if (galleryChoiceNameInfo is not null) {
                return galleryChoiceNameInfo;
            }
            galleryChoiceNameInfo = new ClrPropertyInfo(
                "Name",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportChoice)_ctx).Name),
                null
                , typeof(string));
            return galleryChoiceNameInfo;
        }
        static IPropertyInfo? galleryDonutsInfo;
        /// <summary>
        /// Declared as a read-only list of Choice&lt;ToolbarProfile&gt;, so the descriptor offers
        /// no way to change the list's contents or to replace the list.
        /// </summary>
        public static IPropertyInfo Binding_35_16_f7()
        {
            if (galleryDonutsInfo is not null) {
                return galleryDonutsInfo;
            }
            galleryDonutsInfo = new ClrPropertyInfo(
                "Donuts",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).Donuts),
                null
                , typeof(System.Collections.Generic.IReadOnlyList<Pelritor.App.ViewModels.Choice<Pelritor.Core.Profiles.ToolbarProfile>>));
            return galleryDonutsInfo;
        }
        static IPropertyInfo? galleryDonutInfo;
        /// <summary>
        /// Pairs with the Donuts list above. The setter only accepts a
        /// Choice&lt;ToolbarProfile&gt;; a Choice&lt;string&gt; or any other type fails the cast
        /// with InvalidCastException before Donut is assigned.
        /// </summary>
        public static IPropertyInfo Binding_36_16_f7()
        {
            if (galleryDonutInfo is not null) {
                return galleryDonutInfo;
            }
            galleryDonutInfo = new ClrPropertyInfo(
                "Donut",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).Donut),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).Donut = (Pelritor.App.ViewModels.Choice<Pelritor.Core.Profiles.ToolbarProfile>)_value
                , typeof(Pelritor.App.ViewModels.Choice<Pelritor.Core.Profiles.ToolbarProfile>));
            return galleryDonutInfo;
        }
        static IPropertyInfo? galleryStatusInfo;
        /// <summary>
        /// Status can be written through this descriptor. The string cast lets null through
        /// unchanged, so clearing the status stores null rather than throwing.
        /// </summary>
        public static IPropertyInfo Binding_38_18_f7()
        {
            if (galleryStatusInfo is not null) {
                return galleryStatusInfo;
            }
            galleryStatusInfo = new ClrPropertyInfo(
                "Status",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).Status),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).Status = (string)_value
                , typeof(string));
            return galleryStatusInfo;
        }
        static IPropertyInfo? galleryHasProblemsInfo;
        /// <summary>
        /// HasProblems is writable as a bool. A null value is rejected by the unboxing cast with
        /// NullReferenceException, as with every bool setter here.
        /// </summary>
        public static IPropertyInfo Binding_41_29_f7()
        {
            if (galleryHasProblemsInfo is not null) {
                return galleryHasProblemsInfo;
            }
            galleryHasProblemsInfo = new ClrPropertyInfo(
                "HasProblems",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).HasProblems),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).HasProblems = (bool)_value
                , typeof(bool));
            return galleryHasProblemsInfo;
        }
        static IPropertyInfo? galleryProblemsInfo;
        /// <summary>
        /// Returns the Problems collection of plain strings without a setter, so the same
        /// collection object stays in place for as long as the view model keeps it.
        /// </summary>
        public static IPropertyInfo Binding_42_16_f7()
        {
            if (galleryProblemsInfo is not null) {
                return galleryProblemsInfo;
            }
            galleryProblemsInfo = new ClrPropertyInfo(
                "Problems",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).Problems),
                null
                , typeof(System.Collections.ObjectModel.ObservableCollection<string>));
            return galleryProblemsInfo;
        }
        static IPropertyInfo? galleryHasWarningsInfo;
        /// <summary>
        /// This writable bool is the warnings counterpart of HasProblems, with the same unboxing
        /// rule in its setter.
        /// </summary>
        public static IPropertyInfo Binding_46_33_f7()
        {
            if (galleryHasWarningsInfo is not null) {
                return galleryHasWarningsInfo;
            }
            galleryHasWarningsInfo = new ClrPropertyInfo(
                "HasWarnings",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).HasWarnings),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).HasWarnings = (bool)_value
                , typeof(bool));
            return galleryHasWarningsInfo;
        }
        static IPropertyInfo? galleryWarningsInfo;
        /// <summary>
        /// The Warnings collection holds PresetGalleryWarning items, whose Text and IsHigh
        /// descriptors follow, and the collection itself is read-only here.
        /// </summary>
        public static IPropertyInfo Binding_47_16_f7()
        {
            if (galleryWarningsInfo is not null) {
                return galleryWarningsInfo;
            }
            galleryWarningsInfo = new ClrPropertyInfo(
                "Warnings",
                static _ctx => (((Pelritor.App.ViewModels.GalleryExportViewModel)_ctx).Warnings),
                null
                , typeof(System.Collections.ObjectModel.ObservableCollection<Pelritor.App.ViewModels.PresetGalleryWarning>));
            return galleryWarningsInfo;
        }
        static IPropertyInfo? warningTextInfo;
        /// <summary>
        /// The context is one PresetGalleryWarning item, not the gallery view model. Text is
        /// writable, and null is stored as null.
        /// </summary>
        public static IPropertyInfo Binding_49_35_f7()
        {
            if (warningTextInfo is not null) {
                return warningTextInfo;
            }
            warningTextInfo = new ClrPropertyInfo(
                "Text",
                static _ctx => (((Pelritor.App.ViewModels.PresetGalleryWarning)_ctx).Text),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.PresetGalleryWarning)_ctx).Text = (string)_value
                , typeof(string));
            return warningTextInfo;
        }
        static IPropertyInfo? warningIsHighInfo;
        /// <summary>
        /// The IsHigh setter unboxes to bool, so a boxed false clears the flag on that single
        /// warning item and a null value throws.
        /// </summary>
        public static IPropertyInfo Binding_52_37_f7()
        {
            if (warningIsHighInfo is not null) {
                return warningIsHighInfo;
            }
            warningIsHighInfo = new ClrPropertyInfo(
                "IsHigh",
                static _ctx => (((Pelritor.App.ViewModels.PresetGalleryWarning)_ctx).IsHigh),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.PresetGalleryWarning)_ctx).IsHigh = (bool)_value
                , typeof(bool));
            return warningIsHighInfo;
        }
        static IPropertyInfo? groupCanDeleteInfo;
        /// <summary>
        /// This is the first of the GroupEditorViewModel descriptors. CanDelete is read-only, so
        /// its value comes only from the view model's own logic.
        /// </summary>
        public static IPropertyInfo Binding_7_332()
        {
            if (groupCanDeleteInfo is not null) {
                return groupCanDeleteInfo;
            }
            groupCanDeleteInfo = new ClrPropertyInfo(
                "CanDelete",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).CanDelete),
                null
                , typeof(bool));
            return groupCanDeleteInfo;
        }
        static IPropertyInfo? groupIsValidInfo;
        /// <summary>
        /// IsValid is read-only, so it can be observed through this descriptor but never set
        /// through it.
        /// </summary>
        public static IPropertyInfo Binding_8_7_f1()
        {
            if (groupIsValidInfo is not null) {
                return groupIsValidInfo;
            }
            groupIsValidInfo = new ClrPropertyInfo(
                "IsValid",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).IsValid),
                null
                , typeof(bool));
            return groupIsValidInfo;
        }
        static IPropertyInfo? groupNameInfo;
        /// <summary>
        /// This is a third, independent Name descriptor, and the only writable one of the three.
        /// Its setter casts to GroupEditorViewModel, so it can't update a gallery choice or a file
        /// item.
        /// </summary>
        public static IPropertyInfo Binding_11_38_f1()
        {
            if (groupNameInfo is not null) {
                return groupNameInfo;
            }
            groupNameInfo = new ClrPropertyInfo(
                "Name",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).Name),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).Name = (string)_value
                , typeof(string));
            return groupNameInfo;
        }
        static IPropertyInfo? groupNameErrorInfo;
        /// <summary>
        /// NameError is a read-only string, separate from the writable Name above; the descriptor
        /// itself does not link the two.
        /// </summary>
        public static IPropertyInfo Binding_12_23_f1()
        {
            if (groupNameErrorInfo is not null) {
                return groupNameErrorInfo;
            }
            groupNameErrorInfo = new ClrPropertyInfo(
                "NameError",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).NameError),
                null
                , typeof(string));
            return groupNameErrorInfo;
        }
        static IPropertyInfo? groupLabelsInfo;
        /// <summary>
        /// The descriptor returns the SliceLabelFields object itself, with no setter, so the Labels
        /// reference can't be swapped through it.
        /// </summary>
        public static IPropertyInfo Binding_15_72_f1()
        {
            if (groupLabelsInfo is not null) {
                return groupLabelsInfo;
            }
            groupLabelsInfo = new ClrPropertyInfo(
                "Labels",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).Labels),
                null
                , typeof(Pelritor.App.ViewModels.SliceLabelFields));
            return groupLabelsInfo;
        }
        static IPropertyInfo? groupMembersTitleInfo;
        /// <summary>
        /// MembersTitle is a read-only string on GroupEditorViewModel.
        /// </summary>
        public static IPropertyInfo Binding_17_27_f1()
        {
            if (groupMembersTitleInfo is not null) {
                return groupMembersTitleInfo;
            }
            groupMembersTitleInfo = new ClrPropertyInfo(
                "MembersTitle",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).MembersTitle),
                null
                , typeof(string));
            return groupMembersTitleInfo;
        }
        static IPropertyInfo? groupIsEmptyInfo;
        /// <summary>
        /// IsEmpty is a read-only bool, and reads return it boxed.
        /// </summary>
        public static IPropertyInfo Binding_18_42_f1()
        {
            if (groupIsEmptyInfo is not null) {
                return groupIsEmptyInfo;
            }
            groupIsEmptyInfo = new ClrPropertyInfo(
                "IsEmpty",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).IsEmpty),
                null
                , typeof(bool));
            return groupIsEmptyInfo;
        }
        static IPropertyInfo? groupMembersInfo;
        /// <summary>
        /// Members is a read-only ObservableCollection of GroupMember, the same item type taken by
        /// the move and remove commands below.
        /// </summary>
        public static IPropertyInfo Binding_20_39_f1()
        {
            if (groupMembersInfo is not null) {
                return groupMembersInfo;
            }
            groupMembersInfo = new ClrPropertyInfo(
                "Members",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).Members),
                null
                , typeof(System.Collections.ObjectModel.ObservableCollection<Pelritor.App.ViewModels.GroupMember>));
            return groupMembersInfo;
        }
        static IPropertyInfo? groupMoveUpCommandInfo;
        /// <summary>
        /// Typed as IRelayCommand&lt;GroupMember&gt;, so the command's parameter is a GroupMember
        /// rather than an untyped object; the descriptor itself can only read the command.
        /// </summary>
        public static IPropertyInfo Binding_64_53_f1()
        {
            if (groupMoveUpCommandInfo is not null) {
                return groupMoveUpCommandInfo;
            }
            groupMoveUpCommandInfo = new ClrPropertyInfo(
                "MoveUpCommand",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).MoveUpCommand),
                null
                , typeof(CommunityToolkit.Mvvm.Input.IRelayCommand<Pelritor.App.ViewModels.GroupMember>));
            return groupMoveUpCommandInfo;
        }
        static IPropertyInfo? groupMoveDownCommandInfo;
        /// <summary>
        /// Builds the MoveDownCommand descriptor with the same GroupMember-parameter command type
        /// as MoveUpCommand, cached in its own field.
        /// </summary>
        public static IPropertyInfo Binding_65_57_f1()
        {
            if (groupMoveDownCommandInfo is not null) {
                return groupMoveDownCommandInfo;
            }
            groupMoveDownCommandInfo = new ClrPropertyInfo(
                "MoveDownCommand",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).MoveDownCommand),
                null
                , typeof(CommunityToolkit.Mvvm.Input.IRelayCommand<Pelritor.App.ViewModels.GroupMember>));
            return groupMoveDownCommandInfo;
        }
        static IPropertyInfo? groupRemoveCommandInfo;
        /// <summary>
        /// Builds the read-only RemoveCommand descriptor, whose command also takes a GroupMember
        /// parameter.
        /// </summary>
        public static IPropertyInfo Binding_66_49_f1()
        {
            if (groupRemoveCommandInfo is not null) {
                return groupRemoveCommandInfo;
            }
            groupRemoveCommandInfo = new ClrPropertyInfo(
                "RemoveCommand",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).RemoveCommand),
                null
                , typeof(CommunityToolkit.Mvvm.Input.IRelayCommand<Pelritor.App.ViewModels.GroupMember>));
            return groupRemoveCommandInfo;
        }
        static IPropertyInfo? memberLabelInfo;
        /// <summary>
        /// The context is one GroupMember item. Label can be written, and the string cast passes
        /// null through.
        /// </summary>
        public static IPropertyInfo Binding_45_35_f7()
        {
            if (memberLabelInfo is not null) {
                return memberLabelInfo;
            }
            memberLabelInfo = new ClrPropertyInfo(
                "Label",
                static _ctx => (((Pelritor.App.ViewModels.GroupMember)_ctx).Label),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.GroupMember)_ctx).Label = (string)_value
                , typeof(string));
            return memberLabelInfo;
        }
        static IPropertyInfo? memberCaptionInfo;
        /// <summary>
        /// Caption on GroupMember is writable in the same way as Label, through a separate cached
        /// descriptor.
        /// </summary>
        public static IPropertyInfo Binding_51_60_f7()
        {
            if (memberCaptionInfo is not null) {
                return memberCaptionInfo;
            }
            memberCaptionInfo = new ClrPropertyInfo(
                "Caption",
                static _ctx => (((Pelritor.App.ViewModels.GroupMember)_ctx).Caption),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.GroupMember)_ctx).Caption = (string)_value
                , typeof(string));
            return memberCaptionInfo;
        }
        static IPropertyInfo? groupIsFullInfo;
        /// <summary>
        /// IsFull is a read-only bool on GroupEditorViewModel, paired with the FullNote string
        /// further down.
        /// </summary>
        public static IPropertyInfo Binding_26_29_f1()
        {
            if (groupIsFullInfo is not null) {
                return groupIsFullInfo;
            }
            groupIsFullInfo = new ClrPropertyInfo(
                "IsFull",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).IsFull),
                null
                , typeof(bool));
            return groupIsFullInfo;
        }
        static IPropertyInfo? groupAvailableInfo;
        /// <summary>
        /// Available is a read-only collection of Choice&lt;string&gt; items, which is the same
        /// type that the ToAdd setter below accepts.
        /// </summary>
        public static IPropertyInfo Binding_28_17_f1()
        {
            if (groupAvailableInfo is not null) {
                return groupAvailableInfo;
            }
            groupAvailableInfo = new ClrPropertyInfo(
                "Available",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).Available),
                null
                , typeof(System.Collections.ObjectModel.ObservableCollection<Pelritor.App.ViewModels.Choice<string>>));
            return groupAvailableInfo;
        }
        static IPropertyInfo? groupToAddInfo;
        /// <summary>
        /// The setter casts to Choice&lt;string&gt;, so only items of that exact generic type, such
        /// as those in Available, can be assigned to ToAdd. A Choice&lt;ToolbarProfile&gt; throws
        /// InvalidCastException.
        /// </summary>
        public static IPropertyInfo Binding_35_44_f1()
        {
            if (groupToAddInfo is not null) {
                return groupToAddInfo;
            }
            groupToAddInfo = new ClrPropertyInfo(
                "ToAdd",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).ToAdd),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).ToAdd = (Pelritor.App.ViewModels.Choice<string>)_value
                , typeof(Pelritor.App.ViewModels.Choice<string>));
            return groupToAddInfo;
        }
        static IPropertyInfo? choiceDetailInfo;
        /// <summary>
        /// Casting to the IChoice interface instead of a concrete class lets this one descriptor
        /// read Detail from any context object that implements IChoice.
        /// </summary>
        public static IPropertyInfo Binding_39_27_f7()
        {
            if (choiceDetailInfo is not null) {
                return choiceDetailInfo;
            }
            choiceDetailInfo = new ClrPropertyInfo(
                "Detail",
                static _ctx => (((Pelritor.App.ViewModels.IChoice)_ctx).Detail),
                null
                , typeof(string));
            return choiceDetailInfo;
        }
        static IPropertyInfo? groupAddCommandInfo;
        /// <summary>
        /// Unlike the member commands, AddCommand is a plain IRelayCommand without a typed
        /// parameter.
        /// </summary>
        public static IPropertyInfo Binding_39_287()
        {
            if (groupAddCommandInfo is not null) {
                return groupAddCommandInfo;
            }
            groupAddCommandInfo = new ClrPropertyInfo(
                "AddCommand",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).AddCommand),
                null
                , typeof(CommunityToolkit.Mvvm.Input.IRelayCommand));
            return groupAddCommandInfo;
        }
        static IPropertyInfo? groupFullNoteInfo;
        /// <summary>
        /// FullNote is a read-only string. It is the last of the GroupEditorViewModel descriptors.
        /// </summary>
        public static IPropertyInfo Binding_86_47_f1()
        {
            if (groupFullNoteInfo is not null) {
                return groupFullNoteInfo;
            }
            groupFullNoteInfo = new ClrPropertyInfo(
                "FullNote",
                static _ctx => (((Pelritor.App.ViewModels.GroupEditorViewModel)_ctx).FullNote),
                null
                , typeof(string));
            return groupFullNoteInfo;
        }
        static IPropertyInfo? hidePreviewImageInfo;
        /// <summary>
        /// This is the first HideWindowViewModel descriptor. The setter casts to Avalonia's Bitmap,
        /// so any other image type throws InvalidCastException, while null is accepted.
        /// </summary>
        public static IPropertyInfo Binding_13_63_f1()
        {
            if (hidePreviewImageInfo is not null) {
                return hidePreviewImageInfo;
            }
            hidePreviewImageInfo = new ClrPropertyInfo(
                "PreviewImage",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).PreviewImage),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).PreviewImage = (Avalonia.Media.Imaging.Bitmap)_value
                , typeof(Avalonia.Media.Imaging.Bitmap));
            return hidePreviewImageInfo;
        }
        static IPropertyInfo? hideCoverImageInfo;
        /// <summary>
        /// CoverImage is writable in the same way as PreviewImage and uses the same Bitmap cast.
        /// </summary>
        public static IPropertyInfo Binding_14_27_f1()
        {
            if (hideCoverImageInfo is not null) {
                return hideCoverImageInfo;
            }
            hideCoverImageInfo = new ClrPropertyInfo(
                "CoverImage",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).CoverImage),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).CoverImage = (Avalonia.Media.Imaging.Bitmap)_value
                , typeof(Avalonia.Media.Imaging.Bitmap));
            return hideCoverImageInfo;
        }
        static IPropertyInfo? hideBlurCoverImageInfo;
        /// <summary>
        /// BlurCoverImage is a third, separate Bitmap property with its own writable descriptor and
        /// cached field.
        /// </summary>
        public static IPropertyInfo Binding_15_27_f1()
        {
            if (hideBlurCoverImageInfo is not null) {
                return hideBlurCoverImageInfo;
            }
            hideBlurCoverImageInfo = new ClrPropertyInfo(
                "BlurCoverImage",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).BlurCoverImage),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).BlurCoverImage = (Avalonia.Media.Imaging.Bitmap)_value
                , typeof(Avalonia.Media.Imaging.Bitmap));
            return hideBlurCoverImageInfo;
        }
        static IPropertyInfo? hideAreasInfo;
        /// <summary>
        /// Areas returns the HideAreaSet object and has no setter, so the set can't be replaced
        /// through this descriptor.
        /// </summary>
        public static IPropertyInfo Binding_19_30_f1()
        {
            if (hideAreasInfo is not null) {
                return hideAreasInfo;
            }
            hideAreasInfo = new ClrPropertyInfo(
                "Areas",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).Areas),
                null
                , typeof(Pelritor.App.Controls.HideAreaSet));
            return hideAreasInfo;
        }
        static IPropertyInfo? hidePixelSizeInfo;
        /// <summary>
        /// PixelSize is a struct, so each read boxes a fresh copy. The null setter means the size
        /// can only be read here.
        /// </summary>
        public static IPropertyInfo Binding_21_30_f1()
        {
            if (hidePixelSizeInfo is not null) {
                return hidePixelSizeInfo;
            }
            hidePixelSizeInfo = new ClrPropertyInfo(
                "PixelSize",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).PixelSize),
                null
                , typeof(Avalonia.PixelSize));
            return hidePixelSizeInfo;
        }
        static IPropertyInfo? hideShowEmptyHintInfo;
        /// <summary>
        /// ShowEmptyHint is a read-only bool.
        /// </summary>
        public static IPropertyInfo Binding_22_31_f1()
        {
            if (hideShowEmptyHintInfo is not null) {
                return hideShowEmptyHintInfo;
            }
            hideShowEmptyHintInfo = new ClrPropertyInfo(
                "ShowEmptyHint",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).ShowEmptyHint),
                null
                , typeof(bool));
            return hideShowEmptyHintInfo;
        }
        static IPropertyInfo? hideIsEditingInfo;
        /// <summary>
        /// IsEditing is read-only, so its state changes only through the view model.
        /// </summary>
        public static IPropertyInfo Binding_23_34_f1()
        {
            if (hideIsEditingInfo is not null) {
                return hideIsEditingInfo;
            }
            hideIsEditingInfo = new ClrPropertyInfo(
                "IsEditing",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).IsEditing),
                null
                , typeof(bool));
            return hideIsEditingInfo;
        }
        static IPropertyInfo? hideCurrentFileNameInfo;
        /// <summary>
        /// CurrentFileName is writable, and a null value is stored as null.
        /// </summary>
        public static IPropertyInfo Binding_34_40_f1()
        {
            if (hideCurrentFileNameInfo is not null) {
                return hideCurrentFileNameInfo;
            }
            hideCurrentFileNameInfo = new ClrPropertyInfo(
                "CurrentFileName",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).CurrentFileName),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).CurrentFileName = (string)_value
                , typeof(string));
            return hideCurrentFileNameInfo;
        }
        static IPropertyInfo? hideHasMultipleFilesInfo;
        /// <summary>
        /// HasMultipleFiles is a writable bool, so a null value throws during unboxing.
        /// </summary>
        public static IPropertyInfo Binding_35_37_f1()
        {
            if (hideHasMultipleFilesInfo is not null) {
                return hideHasMultipleFilesInfo;
            }
            hideHasMultipleFilesInfo = new ClrPropertyInfo(
                "HasMultipleFiles",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).HasMultipleFiles),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).HasMultipleFiles = (bool)_value
                , typeof(bool));
            return hideHasMultipleFilesInfo;
        }
        static IPropertyInfo? hideCounterTextInfo;
        /// <summary>
        /// CounterText is a writable string on the hide window view model.
        /// </summary>
        public static IPropertyInfo Binding_36_46_f1()
        {
            if (hideCounterTextInfo is not null) {
                return hideCounterTextInfo;
            }
            hideCounterTextInfo = new ClrPropertyInfo(
                "CounterText",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).CounterText),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).CounterText = (string)_value
                , typeof(string));
            return hideCounterTextInfo;
        }
        static IPropertyInfo? hideHasStatusNoticeInfo;
        /// <summary>
        /// HasStatusNotice is read-only, while StatusNotice below is writable; the two descriptors
        /// don't update each other.
        /// </summary>
        public static IPropertyInfo Binding_38_28_f1()
        {
            if (hideHasStatusNoticeInfo is not null) {
                return hideHasStatusNoticeInfo;
            }
            hideHasStatusNoticeInfo = new ClrPropertyInfo(
                "HasStatusNotice",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).HasStatusNotice),
                null
                , typeof(bool));
            return hideHasStatusNoticeInfo;
        }
        static IPropertyInfo? hideStatusNoticeInfo;
        /// <summary>
        /// The StatusNotice setter accepts any string, including null, and assigns it directly.
        /// </summary>
        public static IPropertyInfo Binding_39_28_f1()
        {
            if (hideStatusNoticeInfo is not null) {
                return hideStatusNoticeInfo;
            }
            hideStatusNoticeInfo = new ClrPropertyInfo(
                "StatusNotice",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).StatusNotice),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).StatusNotice = (string)_value
                , typeof(string));
            return hideStatusNoticeInfo;
        }
        static IPropertyInfo? hideQueueInfo;
        /// <summary>
        /// Queue is a read-only collection of CropQueueItem objects.
        /// </summary>
        public static IPropertyInfo Binding_41_23_f1()
        {
            if (hideQueueInfo is not null) {
                return hideQueueInfo;
            }
            hideQueueInfo = new ClrPropertyInfo(
                "Queue",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).Queue),
                null
                , typeof(System.Collections.ObjectModel.ObservableCollection<Pelritor.App.ViewModels.CropQueueItem>));
            return hideQueueInfo;
        }
        static IPropertyInfo? hideCancelCommandInfo;
        /// <summary>
        /// CancelCommand is a parameterless IRelayCommand, exposed read-only.
        /// </summary>
        public static IPropertyInfo Binding_44_169_f1()
        {
            if (hideCancelCommandInfo is not null) {
                return hideCancelCommandInfo;
            }
            hideCancelCommandInfo = new ClrPropertyInfo(
                "CancelCommand",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).CancelCommand),
                null
                , typeof(CommunityToolkit.Mvvm.Input.IRelayCommand));
            return hideCancelCommandInfo;
        }
        static IPropertyInfo? hideIsPixelateInfo;
        /// <summary>
        /// IsPixelate, IsBlur and IsBox each get their own writable bool descriptor. Writing one
        /// through its descriptor does nothing to the other two, because each setter touches only
        /// its own property.
        /// </summary>
        public static IPropertyInfo Binding_70_36_f1()
        {
            if (hideIsPixelateInfo is not null) {
                return hideIsPixelateInfo;
            }
            hideIsPixelateInfo = new ClrPropertyInfo(
                "IsPixelate",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).IsPixelate),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).IsPixelate = (bool)_value
                , typeof(bool));
            return hideIsPixelateInfo;
        }
        static IPropertyInfo? hideSetStyleCommandInfo;
        /// <summary>
        /// Typed as IRelayCommand&lt;HideStyle&gt;, so the command's parameter is a HideStyle
        /// value; the descriptor itself is read-only.
        /// </summary>
        public static IPropertyInfo Binding_71_79_f1()
        {
            if (hideSetStyleCommandInfo is not null) {
                return hideSetStyleCommandInfo;
            }
            hideSetStyleCommandInfo = new ClrPropertyInfo(
                "SetStyleCommand",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).SetStyleCommand),
                null
                , typeof(CommunityToolkit.Mvvm.Input.IRelayCommand<Pelritor.Core.Presets.HideStyle>));
            return hideSetStyleCommandInfo;
        }
        static IPropertyInfo? hideIsBlurInfo;
        /// <summary>
        /// IsBlur is writable as a bool, with the same rule that a null value throws during
        /// unboxing.
        /// </summary>
        public static IPropertyInfo Binding_76_36_f1()
        {
            if (hideIsBlurInfo is not null) {
                return hideIsBlurInfo;
            }
            hideIsBlurInfo = new ClrPropertyInfo(
                "IsBlur",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).IsBlur),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).IsBlur = (bool)_value
                , typeof(bool));
            return hideIsBlurInfo;
        }
        static IPropertyInfo? hideIsBoxInfo;
        /// <summary>
        /// IsBox is the third independent style flag, writable through its own cached descriptor.
        /// </summary>
        public static IPropertyInfo Binding_77_35_f1()
        {
            if (hideIsBoxInfo is not null) {
                return hideIsBoxInfo;
            }
            hideIsBoxInfo = new ClrPropertyInfo(
                "IsBox",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).IsBox),
                static (_ctx,_value) => ((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).IsBox = (bool)_value
                , typeof(bool));
            return hideIsBoxInfo;
        }
        static IPropertyInfo? hideStrengthTextInfo;
        /// <summary>
        /// StrengthText is a read-only string.
        /// </summary>
        public static IPropertyInfo Binding_92_37_f1()
        {
            if (hideStrengthTextInfo is not null) {
                return hideStrengthTextInfo;
            }
            hideStrengthTextInfo = new ClrPropertyInfo(
                "StrengthText",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).StrengthText),
                null
                , typeof(string));
            return hideStrengthTextInfo;
        }
        static IPropertyInfo? hideCanChangeStrengthInfo;
        /// <summary>
        /// CanChangeStrength is a read-only bool.
        /// </summary>
        public static IPropertyInfo Binding_93_29_f1()
        {
            if (hideCanChangeStrengthInfo is not null) {
                return hideCanChangeStrengthInfo;
            }
            hideCanChangeStrengthInfo = new ClrPropertyInfo(
                "CanChangeStrength",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).CanChangeStrength),
                null
                , typeof(bool));
            return hideCanChangeStrengthInfo;
        }
        static IPropertyInfo? hideMinStrengthInfo;
        /// <summary>
        /// MinStrength is reported as int, and reads return it boxed. With no setter, the minimum
        /// can't be changed through this descriptor.
        /// </summary>
        public static IPropertyInfo Binding_100_41_f1()
        {
            if (hideMinStrengthInfo is not null) {
                return hideMinStrengthInfo;
            }
            hideMinStrengthInfo = new ClrPropertyInfo(
                "MinStrength",
                static _ctx => (((Pelritor.App.ViewModels.HideWindowViewModel)_ctx).MinStrength),
                null
                , typeof(int));
            // Like every accessor above, this returns the single cached descriptor, so a second
            // call returns the same object.
            return hideMinStrengthInfo;
        }
    }
}
