/*
 * Builds and caches accessor objects that let Avalonia bindings read, and for some properties
 * write, named properties on the app's view models and on Styling.Setter. Each accessor calls the
 * property through direct lambdas instead of looking it up by name at run time. Each public method
 * checks its own static field, and on the first call builds a ClrPropertyInfo from four things: a
 * property name, a getter lambda, an optional setter lambda and the declared CLR type. It stores
 * that object and returns the same instance on every later call. Each getter and setter casts its
 * untyped argument to one fixed owner type, so an accessor must only be handed objects of that
 * type. A null setter makes the property read-only to the binding system; the other setters
 * convert the incoming value with a plain cast, which throws rather than converts on a mismatch.
 */
using System.Runtime.CompilerServices;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
namespace EvnoNo.App.CompiledAvaloniaXaml
{
    partial class XamlIlHelpers
    {
        /// <summary>
        /// One cache slot per numbered accessor method below. Each slot stays null until that
        /// method's first call, and no method here ever sets one back to null, so once an accessor
        /// is built it is reused for every later binding that asks for it.
        /// </summary>
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor1;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor2;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor3;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor4;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor5;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor6;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor7;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor8;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor9;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor10;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor11;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor12;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor13;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor14;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor15;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor16;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor17;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor18;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor19;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor20;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor21;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor22;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor23;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor24;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor25;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor26;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor27;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor28;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor29;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor30;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor31;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor32;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor33;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor34;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor35;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor36;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor37;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor38;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor39;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor40;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor41;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor42;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor43;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor44;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor45;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor46;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor47;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor48;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor49;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor50;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor51;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor52;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor53;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor54;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor55;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor56;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor57;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor58;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor59;
        private static Avalonia.Data.Core.IPropertyInfo? s_BindingAccessor60;
        /// <summary>
        /// Wraps Setter.Value, the only accessor here whose owner is not an app view model. The
        /// declared type is object and the setter casts v to object, so any value, null included,
        /// passes the cast on the write path.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor1()
        {
            // Fast path: after the first call the cached instance comes back unchanged, so callers
            // that compare accessors by reference see one object. The check takes no lock, so two
            // threads racing on the first call may each build an instance, and the field keeps
            // whichever store lands last; both read and write the same property.
            if (s_BindingAccessor1 != null)
                return s_BindingAccessor1;
            // Constructor arguments, in order: the name the binding system reports for the
            // property, a getter taking the owner as object, a setter taking owner and value (or
            // null for read-only), and the property's CLR type. The lambdas are static, so they
            // capture nothing from this method.
            s_BindingAccessor1 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Value",
                        static a => ((global::Avalonia.Styling.Setter)a).Value,
                        static (a, v) => ((global::Avalonia.Styling.Setter)a).Value = (object)v,
                                typeof(object));
            // The result is never null here: it is either the instance cached earlier or the one
            // assigned just above.
            return s_BindingAccessor1;
        }
        /// <summary>
        /// Reads AnnouncementViewModel.Severity as a string. The setter argument is null, so
        /// bindings see the property as read-only and values flow only from the view model to the
        /// view. An object that is not an AnnouncementViewModel makes the getter's cast throw
        /// InvalidCastException; a null object throws NullReferenceException on the member access.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor2()
        {
            if (s_BindingAccessor2 != null)
                return s_BindingAccessor2;
            s_BindingAccessor2 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Severity",
                        static a => ((global::EvnoNo.App.ViewModels.AnnouncementViewModel)a).Severity,
                        null,
                                typeof(string));
            return s_BindingAccessor2;
        }
        /// <summary>
        /// Read-only bool for AnnouncementViewModel.HasImage. The getter hands back a boxed bool,
        /// so a consumer always receives true or false, never null.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor3()
        {
            if (s_BindingAccessor3 != null)
                return s_BindingAccessor3;
            s_BindingAccessor3 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "HasImage",
                        static a => ((global::EvnoNo.App.ViewModels.AnnouncementViewModel)a).HasImage,
                        null,
                                typeof(bool));
            return s_BindingAccessor3;
        }
        /// <summary>
        /// AnnouncementViewModel.Picture, typed as Avalonia's Bitmap, is the only writable
        /// announcement accessor. The setter casts v straight to Bitmap: null stores null, and any
        /// value that is not a Bitmap throws InvalidCastException instead of being converted.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor4()
        {
            if (s_BindingAccessor4 != null)
                return s_BindingAccessor4;
            s_BindingAccessor4 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Picture",
                        static a => ((global::EvnoNo.App.ViewModels.AnnouncementViewModel)a).Picture,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.AnnouncementViewModel)a).Picture = (global::Avalonia.Media.Imaging.Bitmap)v,
                                typeof(global::Avalonia.Media.Imaging.Bitmap));
            return s_BindingAccessor4;
        }
        /// <summary>
        /// Read-only AnnouncementViewModel.Title. BindingAccessor13 and bxn use the same property
        /// name for ChatWindowViewModel and OutgoingSessionViewModel. The name does not choose the
        /// accessor: each getter casts to its own owner type and throws on the others.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor5()
        {
            if (s_BindingAccessor5 != null)
                return s_BindingAccessor5;
            s_BindingAccessor5 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Title",
                        static a => ((global::EvnoNo.App.ViewModels.AnnouncementViewModel)a).Title,
                        null,
                                typeof(string));
            return s_BindingAccessor5;
        }
        /// <summary>
        /// Read-only string for AnnouncementViewModel.PublishedBy; it follows the same cast rules
        /// as the other announcement getters.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor6()
        {
            if (s_BindingAccessor6 != null)
                return s_BindingAccessor6;
            s_BindingAccessor6 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "PublishedBy",
                        static a => ((global::EvnoNo.App.ViewModels.AnnouncementViewModel)a).PublishedBy,
                        null,
                                typeof(string));
            return s_BindingAccessor6;
        }
        /// <summary>
        /// Read-only bool for AnnouncementViewModel.CanDismiss, boxed on the way out like HasImage.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor7()
        {
            if (s_BindingAccessor7 != null)
                return s_BindingAccessor7;
            s_BindingAccessor7 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "CanDismiss",
                        static a => ((global::EvnoNo.App.ViewModels.AnnouncementViewModel)a).CanDismiss,
                        null,
                                typeof(bool));
            return s_BindingAccessor7;
        }
        /// <summary>
        /// It sits among the AnnouncementViewModel accessors but casts to ModalViewModel, so the
        /// object handed to it must be a ModalViewModel, not an announcement. The numbering does
        /// not group accessors by owner type. The command is exposed read-only as IRelayCommand
        /// with no parameter type.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor8()
        {
            if (s_BindingAccessor8 != null)
                return s_BindingAccessor8;
            s_BindingAccessor8 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "DismissCommand",
                        static a => ((global::EvnoNo.App.ViewModels.ModalViewModel)a).DismissCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return s_BindingAccessor8;
        }
        /// <summary>
        /// Read-only string for AnnouncementViewModel.Body.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor9()
        {
            if (s_BindingAccessor9 != null)
                return s_BindingAccessor9;
            s_BindingAccessor9 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Body",
                        static a => ((global::EvnoNo.App.ViewModels.AnnouncementViewModel)a).Body,
                        null,
                                typeof(string));
            return s_BindingAccessor9;
        }
        /// <summary>
        /// Read-only bool for AnnouncementViewModel.HasAction.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor10()
        {
            if (s_BindingAccessor10 != null)
                return s_BindingAccessor10;
            s_BindingAccessor10 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "HasAction",
                        static a => ((global::EvnoNo.App.ViewModels.AnnouncementViewModel)a).HasAction,
                        null,
                                typeof(bool));
            return s_BindingAccessor10;
        }
        /// <summary>
        /// Exposes AnnouncementViewModel.OpenActionCommand as a non-generic IRelayCommand. With no
        /// setter, a binding can fetch and run the command but cannot swap it for another.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor11()
        {
            if (s_BindingAccessor11 != null)
                return s_BindingAccessor11;
            s_BindingAccessor11 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "OpenActionCommand",
                        static a => ((global::EvnoNo.App.ViewModels.AnnouncementViewModel)a).OpenActionCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return s_BindingAccessor11;
        }
        /// <summary>
        /// Read-only string for AnnouncementViewModel.ActionLabel.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor12()
        {
            if (s_BindingAccessor12 != null)
                return s_BindingAccessor12;
            s_BindingAccessor12 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "ActionLabel",
                        static a => ((global::EvnoNo.App.ViewModels.AnnouncementViewModel)a).ActionLabel,
                        null,
                                typeof(string));
            return s_BindingAccessor12;
        }
        /// <summary>
        /// First ChatWindowViewModel accessor: Title, read-only, cast to ChatWindowViewModel rather
        /// than to the announcement type used by BindingAccessor5.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor13()
        {
            if (s_BindingAccessor13 != null)
                return s_BindingAccessor13;
            s_BindingAccessor13 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Title",
                        static a => ((global::EvnoNo.App.ViewModels.ChatWindowViewModel)a).Title,
                        null,
                                typeof(string));
            return s_BindingAccessor13;
        }
        /// <summary>
        /// Writable ChatWindowViewModel.Status. The setter's (string)v stores null as null and
        /// throws InvalidCastException for any non-string value, so a number must be turned into
        /// text before it is written.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor14()
        {
            if (s_BindingAccessor14 != null)
                return s_BindingAccessor14;
            s_BindingAccessor14 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Status",
                        static a => ((global::EvnoNo.App.ViewModels.ChatWindowViewModel)a).Status,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.ChatWindowViewModel)a).Status = (string)v,
                                typeof(string));
            return s_BindingAccessor14;
        }
        /// <summary>
        /// Writable ChatWindowViewModel.IsLive. The setter unboxes v with (bool)v: a boxed true
        /// sets the flag, null throws NullReferenceException, and a boxed int 1 throws
        /// InvalidCastException instead of being read as true.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor15()
        {
            if (s_BindingAccessor15 != null)
                return s_BindingAccessor15;
            s_BindingAccessor15 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "IsLive",
                        static a => ((global::EvnoNo.App.ViewModels.ChatWindowViewModel)a).IsLive,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.ChatWindowViewModel)a).IsLive = (bool)v,
                                typeof(bool));
            return s_BindingAccessor15;
        }
        /// <summary>
        /// Writable ChatWindowViewModel.Draft, so a two-way binding can push edits back into the
        /// view model; null and strings pass the cast, anything else throws.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor16()
        {
            if (s_BindingAccessor16 != null)
                return s_BindingAccessor16;
            s_BindingAccessor16 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Draft",
                        static a => ((global::EvnoNo.App.ViewModels.ChatWindowViewModel)a).Draft,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.ChatWindowViewModel)a).Draft = (string)v,
                                typeof(string));
            return s_BindingAccessor16;
        }
        /// <summary>
        /// ChatWindowViewModel.SendCommand typed as IAsyncRelayCommand, read-only; the accessor
        /// only hands out the command object and does not run it.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor17()
        {
            if (s_BindingAccessor17 != null)
                return s_BindingAccessor17;
            s_BindingAccessor17 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "SendCommand",
                        static a => ((global::EvnoNo.App.ViewModels.ChatWindowViewModel)a).SendCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand));
            return s_BindingAccessor17;
        }
        /// <summary>
        /// ChatWindowViewModel.Messages as ObservableCollection&lt;ChatEntry&gt;, read-only. The
        /// collection reference cannot be replaced through this accessor. Additions and removals
        /// reach bindings through the collection's own change notifications, not through this
        /// property.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor18()
        {
            if (s_BindingAccessor18 != null)
                return s_BindingAccessor18;
            s_BindingAccessor18 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Messages",
                        static a => ((global::EvnoNo.App.ViewModels.ChatWindowViewModel)a).Messages,
                        null,
                                typeof(global::System.Collections.ObjectModel.ObservableCollection<global::EvnoNo.App.ViewModels.ChatEntry>));
            return s_BindingAccessor18;
        }
        /// <summary>
        /// The object passed in must be a single ChatEntry, the element type of the Messages
        /// collection from BindingAccessor18, not the ChatWindowViewModel that owns the collection.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor19()
        {
            if (s_BindingAccessor19 != null)
                return s_BindingAccessor19;
            // ChatEntry is an init-only record, so Sender, TimeLabel and Text are all read-only
            // here and a template can only display them.
            s_BindingAccessor19 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Sender",
                        static a => ((global::EvnoNo.App.ViewModels.ChatEntry)a).Sender,
                        null,
                                typeof(string));
            return s_BindingAccessor19;
        }
        /// <summary>
        /// Read-only ChatEntry.TimeLabel, declared as string, so it reaches bindings as text rather
        /// than as a date value.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor20()
        {
            if (s_BindingAccessor20 != null)
                return s_BindingAccessor20;
            s_BindingAccessor20 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "TimeLabel",
                        static a => ((global::EvnoNo.App.ViewModels.ChatEntry)a).TimeLabel,
                        null,
                                typeof(string));
            return s_BindingAccessor20;
        }
        /// <summary>
        /// Read-only ChatEntry.Text, the third and last ChatEntry accessor.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor21()
        {
            if (s_BindingAccessor21 != null)
                return s_BindingAccessor21;
            s_BindingAccessor21 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Text",
                        static a => ((global::EvnoNo.App.ViewModels.ChatEntry)a).Text,
                        null,
                                typeof(string));
            return s_BindingAccessor21;
        }
        /// <summary>
        /// First ConsentPromptViewModel accessor: Initial, a read-only string.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor22()
        {
            if (s_BindingAccessor22 != null)
                return s_BindingAccessor22;
            s_BindingAccessor22 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Initial",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).Initial,
                        null,
                                typeof(string));
            return s_BindingAccessor22;
        }
        /// <summary>
        /// Read-only string for ConsentPromptViewModel.Name.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor23()
        {
            if (s_BindingAccessor23 != null)
                return s_BindingAccessor23;
            s_BindingAccessor23 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Name",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).Name,
                        null,
                                typeof(string));
            return s_BindingAccessor23;
        }
        /// <summary>
        /// Read-only string for ConsentPromptViewModel.WhoLine.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor24()
        {
            if (s_BindingAccessor24 != null)
                return s_BindingAccessor24;
            s_BindingAccessor24 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "WhoLine",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).WhoLine,
                        null,
                                typeof(string));
            return s_BindingAccessor24;
        }
        /// <summary>
        /// Read-only ConsentPromptViewModel.Fingerprint. BindingAccessor50 has the same name on
        /// DeviceRowViewModel, where it is writable; the two are not interchangeable.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor25()
        {
            if (s_BindingAccessor25 != null)
                return s_BindingAccessor25;
            s_BindingAccessor25 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Fingerprint",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).Fingerprint,
                        null,
                                typeof(string));
            return s_BindingAccessor25;
        }
        /// <summary>
        /// ConsentPromptViewModel.Profiles as string[], read-only. An array raises no
        /// collection-change notifications, so changing its elements in place is not announced to
        /// bindings; only a new value of the property itself can be observed.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor26()
        {
            if (s_BindingAccessor26 != null)
                return s_BindingAccessor26;
            s_BindingAccessor26 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Profiles",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).Profiles,
                        null,
                                typeof(string[]));
            return s_BindingAccessor26;
        }
        /// <summary>
        /// Writable ConsentPromptViewModel.SelectedProfile, the counterpart to Profiles. The setter
        /// stores null as null and throws InvalidCastException for non-strings.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor27()
        {
            if (s_BindingAccessor27 != null)
                return s_BindingAccessor27;
            s_BindingAccessor27 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "SelectedProfile",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).SelectedProfile,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).SelectedProfile = (string)v,
                                typeof(string));
            return s_BindingAccessor27;
        }
        /// <summary>
        /// GrantKeyboard is the first of seven writable bool accessors, numbers 28 to 34 (Keyboard,
        /// Clipboard, Files, Audio, Elevation, Power, Tunnel), that share one shape: the getter
        /// reads the flag and the setter unboxes v with (bool)v. A boxed true or false sets the
        /// flag, but null throws NullReferenceException, so a binding producing null cannot clear a
        /// grant this way.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor28()
        {
            if (s_BindingAccessor28 != null)
                return s_BindingAccessor28;
            s_BindingAccessor28 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "GrantKeyboard",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantKeyboard,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantKeyboard = (bool)v,
                                typeof(bool));
            return s_BindingAccessor28;
        }
        /// <summary>
        /// GrantClipboard, the second of the seven grant flags; same unboxing rules as
        /// GrantKeyboard.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor29()
        {
            if (s_BindingAccessor29 != null)
                return s_BindingAccessor29;
            s_BindingAccessor29 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "GrantClipboard",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantClipboard,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantClipboard = (bool)v,
                                typeof(bool));
            return s_BindingAccessor29;
        }
        /// <summary>
        /// GrantFiles, the third of the seven grant flags; same unboxing rules.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor30()
        {
            if (s_BindingAccessor30 != null)
                return s_BindingAccessor30;
            s_BindingAccessor30 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "GrantFiles",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantFiles,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantFiles = (bool)v,
                                typeof(bool));
            return s_BindingAccessor30;
        }
        /// <summary>
        /// GrantAudio, the fourth of the seven grant flags; same unboxing rules.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor31()
        {
            if (s_BindingAccessor31 != null)
                return s_BindingAccessor31;
            s_BindingAccessor31 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "GrantAudio",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantAudio,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantAudio = (bool)v,
                                typeof(bool));
            return s_BindingAccessor31;
        }
        /// <summary>
        /// GrantElevation, the fifth of the seven grant flags; same unboxing rules.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor32()
        {
            if (s_BindingAccessor32 != null)
                return s_BindingAccessor32;
            s_BindingAccessor32 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "GrantElevation",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantElevation,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantElevation = (bool)v,
                                typeof(bool));
            return s_BindingAccessor32;
        }
        /// <summary>
        /// GrantPower, the sixth of the seven grant flags; same unboxing rules.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor33()
        {
            if (s_BindingAccessor33 != null)
                return s_BindingAccessor33;
            s_BindingAccessor33 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "GrantPower",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantPower,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantPower = (bool)v,
                                typeof(bool));
            return s_BindingAccessor33;
        }
        /// <summary>
        /// GrantTunnel, the last of the seven grant flags; same unboxing rules as GrantKeyboard.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor34()
        {
            if (s_BindingAccessor34 != null)
                return s_BindingAccessor34;
            s_BindingAccessor34 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "GrantTunnel",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantTunnel,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).GrantTunnel = (bool)v,
                                typeof(bool));
            return s_BindingAccessor34;
        }
        /// <summary>
        /// ConsentPromptViewModel.AcceptCommand as a read-only, parameterless IRelayCommand.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor35()
        {
            if (s_BindingAccessor35 != null)
                return s_BindingAccessor35;
            s_BindingAccessor35 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "AcceptCommand",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).AcceptCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return s_BindingAccessor35;
        }
        /// <summary>
        /// ConsentPromptViewModel.DeclineCommand, read-only and parameterless like AcceptCommand.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor36()
        {
            if (s_BindingAccessor36 != null)
                return s_BindingAccessor36;
            s_BindingAccessor36 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "DeclineCommand",
                        static a => ((global::EvnoNo.App.ViewModels.ConsentPromptViewModel)a).DeclineCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return s_BindingAccessor36;
        }
        /// <summary>
        /// First DevicesViewModel accessor: Search, writable, so text entered through a two-way
        /// binding lands in the view model; non-string values throw on the cast.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor37()
        {
            if (s_BindingAccessor37 != null)
                return s_BindingAccessor37;
            s_BindingAccessor37 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Search",
                        static a => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).Search,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).Search = (string)v,
                                typeof(string));
            return s_BindingAccessor37;
        }
        /// <summary>
        /// DevicesViewModel.RefreshCommand as IAsyncRelayCommand. BindingAccessor57 has the same
        /// name on HistoryViewModel, so the owner type decides which one applies.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor38()
        {
            if (s_BindingAccessor38 != null)
                return s_BindingAccessor38;
            s_BindingAccessor38 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "RefreshCommand",
                        static a => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).RefreshCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand));
            return s_BindingAccessor38;
        }
        /// <summary>
        /// Writable DevicesViewModel.Error; null is accepted and stored as null.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor39()
        {
            if (s_BindingAccessor39 != null)
                return s_BindingAccessor39;
            s_BindingAccessor39 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Error",
                        static a => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).Error,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).Error = (string)v,
                                typeof(string));
            return s_BindingAccessor39;
        }
        /// <summary>
        /// Writable DevicesViewModel.Status. It shares its name with ChatWindowViewModel's accessor
        /// 14 but casts to DevicesViewModel.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor40()
        {
            if (s_BindingAccessor40 != null)
                return s_BindingAccessor40;
            s_BindingAccessor40 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Status",
                        static a => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).Status,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).Status = (string)v,
                                typeof(string));
            return s_BindingAccessor40;
        }
        /// <summary>
        /// Writable DevicesViewModel.IsLoading; null or a non-bool throws on the (bool)v unboxing.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor41()
        {
            if (s_BindingAccessor41 != null)
                return s_BindingAccessor41;
            s_BindingAccessor41 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "IsLoading",
                        static a => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).IsLoading,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).IsLoading = (bool)v,
                                typeof(bool));
            return s_BindingAccessor41;
        }
        /// <summary>
        /// Read-only DevicesViewModel.IsEmpty; no setter is given, so a binding cannot force it.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor42()
        {
            if (s_BindingAccessor42 != null)
                return s_BindingAccessor42;
            s_BindingAccessor42 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "IsEmpty",
                        static a => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).IsEmpty,
                        null,
                                typeof(bool));
            return s_BindingAccessor42;
        }
        /// <summary>
        /// DevicesViewModel.Devices as ObservableCollection&lt;DeviceRowViewModel&gt;, read-only.
        /// The accessors that follow take one element of this collection.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor43()
        {
            if (s_BindingAccessor43 != null)
                return s_BindingAccessor43;
            s_BindingAccessor43 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Devices",
                        static a => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).Devices,
                        null,
                                typeof(global::System.Collections.ObjectModel.ObservableCollection<global::EvnoNo.App.ViewModels.DeviceRowViewModel>));
            return s_BindingAccessor43;
        }
        /// <summary>
        /// First DeviceRowViewModel accessor: DisplayName, writable. The owner here is one row, not
        /// the DevicesViewModel that holds the list.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor44()
        {
            if (s_BindingAccessor44 != null)
                return s_BindingAccessor44;
            s_BindingAccessor44 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "DisplayName",
                        static a => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).DisplayName,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).DisplayName = (string)v,
                                typeof(string));
            return s_BindingAccessor44;
        }
        /// <summary>
        /// Cast target is again the row type, DeviceRowViewModel.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor45()
        {
            if (s_BindingAccessor45 != null)
                return s_BindingAccessor45;
            // IsOnline and UnattendedEnabled unbox to bool on write (IsSelf is init-only). A null
            // or non-bool value throws rather than clearing the flag.
            s_BindingAccessor45 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "IsOnline",
                        static a => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).IsOnline,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).IsOnline = (bool)v,
                                typeof(bool));
            return s_BindingAccessor45;
        }
        /// <summary>
        /// Writable DeviceRowViewModel.UnattendedEnabled. It has the same unboxing behaviour as
        /// IsOnline, so only a boxed bool can be written.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor46()
        {
            if (s_BindingAccessor46 != null)
                return s_BindingAccessor46;
            s_BindingAccessor46 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "UnattendedEnabled",
                        static a => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).UnattendedEnabled,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).UnattendedEnabled = (bool)v,
                                typeof(bool));
            return s_BindingAccessor46;
        }
        /// <summary>
        /// Read-only DeviceRowViewModel.IsSelf; with a null setter, bindings can only display it.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor47()
        {
            if (s_BindingAccessor47 != null)
                return s_BindingAccessor47;
            s_BindingAccessor47 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "IsSelf",
                        static a => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).IsSelf,
                        null,
                                typeof(bool));
            return s_BindingAccessor47;
        }
        /// <summary>
        /// DeviceRowViewModel.NumericId is declared and cast as string despite its name. A value
        /// boxed as int or long throws InvalidCastException on write, so callers must supply text,
        /// for example "42" rather than 42.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor48()
        {
            if (s_BindingAccessor48 != null)
                return s_BindingAccessor48;
            s_BindingAccessor48 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "NumericId",
                        static a => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).NumericId,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).NumericId = (string)v,
                                typeof(string));
            return s_BindingAccessor48;
        }
        /// <summary>
        /// Writable DeviceRowViewModel.Platform, a string with the usual null-accepting cast.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor49()
        {
            if (s_BindingAccessor49 != null)
                return s_BindingAccessor49;
            s_BindingAccessor49 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Platform",
                        static a => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).Platform,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).Platform = (string)v,
                                typeof(string));
            return s_BindingAccessor49;
        }
        /// <summary>
        /// Writable DeviceRowViewModel.Fingerprint, unlike the read-only
        /// ConsentPromptViewModel.Fingerprint in BindingAccessor25.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor50()
        {
            if (s_BindingAccessor50 != null)
                return s_BindingAccessor50;
            s_BindingAccessor50 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Fingerprint",
                        static a => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).Fingerprint,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).Fingerprint = (string)v,
                                typeof(string));
            return s_BindingAccessor50;
        }
        /// <summary>
        /// DeviceRowViewModel.LastSeenAt as DateTimeOffset?. The setter's cast turns null into an
        /// empty nullable and unboxes a boxed DateTimeOffset to a value. A boxed DateTime throws
        /// InvalidCastException, because unboxing does not convert between types.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor51()
        {
            if (s_BindingAccessor51 != null)
                return s_BindingAccessor51;
            s_BindingAccessor51 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "LastSeenAt",
                        static a => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).LastSeenAt,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.DeviceRowViewModel)a).LastSeenAt = (global::System.Nullable<global::System.DateTimeOffset>)v,
                                typeof(global::System.Nullable<global::System.DateTimeOffset>));
            return s_BindingAccessor51;
        }
        /// <summary>
        /// Back on DevicesViewModel after the row accessors. The command is read from the list's
        /// view model, but its type, IRelayCommand&lt;DeviceRowViewModel&gt;, takes a row argument,
        /// so whoever executes it must pass the row to act on.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor52()
        {
            if (s_BindingAccessor52 != null)
                return s_BindingAccessor52;
            s_BindingAccessor52 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "ToggleFavouriteCommand",
                        static a => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).ToggleFavouriteCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::EvnoNo.App.ViewModels.DeviceRowViewModel>));
            return s_BindingAccessor52;
        }
        /// <summary>
        /// DevicesViewModel.WakeCommand as IAsyncRelayCommand&lt;DeviceRowViewModel&gt;, read-only;
        /// like ToggleFavouriteCommand it expects a row as its parameter.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor53()
        {
            if (s_BindingAccessor53 != null)
                return s_BindingAccessor53;
            s_BindingAccessor53 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "WakeCommand",
                        static a => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).WakeCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<global::EvnoNo.App.ViewModels.DeviceRowViewModel>));
            return s_BindingAccessor53;
        }
        /// <summary>
        /// DevicesViewModel.ConnectCommand, async and taking a DeviceRowViewModel parameter, like
        /// WakeCommand.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor54()
        {
            if (s_BindingAccessor54 != null)
                return s_BindingAccessor54;
            s_BindingAccessor54 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "ConnectCommand",
                        static a => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).ConnectCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<global::EvnoNo.App.ViewModels.DeviceRowViewModel>));
            return s_BindingAccessor54;
        }
        /// <summary>
        /// DevicesViewModel.RemoveCommand, async and taking a DeviceRowViewModel parameter, the
        /// last of the four row commands.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor55()
        {
            if (s_BindingAccessor55 != null)
                return s_BindingAccessor55;
            s_BindingAccessor55 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "RemoveCommand",
                        static a => ((global::EvnoNo.App.ViewModels.DevicesViewModel)a).RemoveCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<global::EvnoNo.App.ViewModels.DeviceRowViewModel>));
            return s_BindingAccessor55;
        }
        /// <summary>
        /// First HistoryViewModel accessor: ItemCount, writable int. (int)v needs exactly a boxed
        /// int: a boxed long 5 or double 5.0 throws InvalidCastException, and null throws
        /// NullReferenceException.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor56()
        {
            if (s_BindingAccessor56 != null)
                return s_BindingAccessor56;
            s_BindingAccessor56 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "ItemCount",
                        static a => ((global::EvnoNo.App.ViewModels.HistoryViewModel)a).ItemCount,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.HistoryViewModel)a).ItemCount = (int)v,
                                typeof(int));
            return s_BindingAccessor56;
        }
        /// <summary>
        /// HistoryViewModel.RefreshCommand as IAsyncRelayCommand; it casts to HistoryViewModel, so
        /// it cannot be used on a DevicesViewModel even though BindingAccessor38 has the same name.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor57()
        {
            if (s_BindingAccessor57 != null)
                return s_BindingAccessor57;
            s_BindingAccessor57 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "RefreshCommand",
                        static a => ((global::EvnoNo.App.ViewModels.HistoryViewModel)a).RefreshCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand));
            return s_BindingAccessor57;
        }
        /// <summary>
        /// Writable HistoryViewModel.IsLoading with the same (bool)v unboxing rule as the other
        /// writable flags.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor58()
        {
            if (s_BindingAccessor58 != null)
                return s_BindingAccessor58;
            s_BindingAccessor58 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "IsLoading",
                        static a => ((global::EvnoNo.App.ViewModels.HistoryViewModel)a).IsLoading,
                        static (a, v) => ((global::EvnoNo.App.ViewModels.HistoryViewModel)a).IsLoading = (bool)v,
                                typeof(bool));
            return s_BindingAccessor58;
        }
        /// <summary>
        /// Read-only HistoryViewModel.IsEmpty.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor59()
        {
            if (s_BindingAccessor59 != null)
                return s_BindingAccessor59;
            s_BindingAccessor59 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "IsEmpty",
                        static a => ((global::EvnoNo.App.ViewModels.HistoryViewModel)a).IsEmpty,
                        null,
                                typeof(bool));
            return s_BindingAccessor59;
        }
        /// <summary>
        /// HistoryViewModel.Rows as ObservableCollection&lt;SessionRowViewModel&gt;, read-only; its
        /// reference is fixed through this accessor and its contents notify through the collection
        /// itself.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo BindingAccessor60()
        {
            if (s_BindingAccessor60 != null)
                return s_BindingAccessor60;
            s_BindingAccessor60 = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Rows",
                        static a => ((global::EvnoNo.App.ViewModels.HistoryViewModel)a).Rows,
                        null,
                                typeof(global::System.Collections.ObjectModel.ObservableCollection<global::EvnoNo.App.ViewModels.SessionRowViewModel>));
            return s_BindingAccessor60;
        }
            // Read-only accessors for the outgoing-session card HomeView builds (HomeView.5).
        private static Avalonia.Data.Core.IPropertyInfo? s_bxl;
        /// <summary>
        /// Unlike the numbered accessors, this group declares each cache field right next to its
        /// method; the caching and return path are the same. Initials comes back as a read-only
        /// string.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo bxl()
        {
            if (s_bxl != null)
                return s_bxl;
            s_bxl = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Initials",
                        static a => ((global::EvnoNo.App.ViewModels.OutgoingSessionViewModel)a).Initials,
                        null,
                                typeof(string));
            return s_bxl;
        }
        /// <summary>
        /// Cache slot for bxn; it stays null until bxn is first called.
        /// </summary>
        private static Avalonia.Data.Core.IPropertyInfo? s_bxn;
        /// <summary>
        /// Read-only OutgoingSessionViewModel.Title, a third owner type for a property named Title.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo bxn()
        {
            if (s_bxn != null)
                return s_bxn;
            s_bxn = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Title",
                        static a => ((global::EvnoNo.App.ViewModels.OutgoingSessionViewModel)a).Title,
                        null,
                                typeof(string));
            return s_bxn;
        }
        /// <summary>
        /// Cache slot for bxp.
        /// </summary>
        private static Avalonia.Data.Core.IPropertyInfo? s_bxp;
        /// <summary>
        /// Read-only OutgoingSessionViewModel.Target as a string.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo bxp()
        {
            if (s_bxp != null)
                return s_bxp;
            s_bxp = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Target",
                        static a => ((global::EvnoNo.App.ViewModels.OutgoingSessionViewModel)a).Target,
                        null,
                                typeof(string));
            return s_bxp;
        }
        /// <summary>
        /// Cache slot for bxs.
        /// </summary>
        private static Avalonia.Data.Core.IPropertyInfo? s_bxs;
        /// <summary>
        /// Read-only OutgoingSessionViewModel.StatusLine as a string.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo bxs()
        {
            if (s_bxs != null)
                return s_bxs;
            s_bxs = new Avalonia.Data.Core.ClrPropertyInfo(
                        "StatusLine",
                        static a => ((global::EvnoNo.App.ViewModels.OutgoingSessionViewModel)a).StatusLine,
                        null,
                                typeof(string));
            return s_bxs;
        }
        /// <summary>
        /// Cache slot for bxv.
        /// </summary>
        private static Avalonia.Data.Core.IPropertyInfo? s_bxv;
        /// <summary>
        /// OutgoingSessionViewModel.Duration is declared as string, not TimeSpan, so bindings
        /// receive it as text ready to display.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo bxv()
        {
            if (s_bxv != null)
                return s_bxv;
            s_bxv = new Avalonia.Data.Core.ClrPropertyInfo(
                        "Duration",
                        static a => ((global::EvnoNo.App.ViewModels.OutgoingSessionViewModel)a).Duration,
                        null,
                                typeof(string));
            return s_bxv;
        }
        /// <summary>
        /// Cache slot for bxx.
        /// </summary>
        private static Avalonia.Data.Core.IPropertyInfo? s_bxx;
        /// <summary>
        /// OutgoingSessionViewModel.ShowCommand as a parameterless IRelayCommand, read-only.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo bxx()
        {
            if (s_bxx != null)
                return s_bxx;
            s_bxx = new Avalonia.Data.Core.ClrPropertyInfo(
                        "ShowCommand",
                        static a => ((global::EvnoNo.App.ViewModels.OutgoingSessionViewModel)a).ShowCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return s_bxx;
        }
        /// <summary>
        /// Cache slot for bxz, the last accessor in this class.
        /// </summary>
        private static Avalonia.Data.Core.IPropertyInfo? s_bxz;
        /// <summary>
        /// OutgoingSessionViewModel.DisconnectCommand as a parameterless IRelayCommand. With no
        /// setter, a binding can invoke the command but cannot replace it.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo bxz()
        {
            if (s_bxz != null)
                return s_bxz;
            s_bxz = new Avalonia.Data.Core.ClrPropertyInfo(
                        "DisconnectCommand",
                        static a => ((global::EvnoNo.App.ViewModels.OutgoingSessionViewModel)a).DisconnectCommand,
                        null,
                                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return s_bxz;
        }
    }
}
