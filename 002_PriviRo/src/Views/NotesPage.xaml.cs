/*
 * A Xamarin.Forms page that lists and adds notes for either one device event or a group of events.
 * The single-event constructor binds a NotesLVM, sets a custom item template and reacts to the
 * view model's messages. The list constructor builds an ActiveEventVM holding only the first
 * event's device id, and posts one note for every selected event id straight through App.API. Both
 * constructors share a toggle command that flips IsAdding and swaps the button glyph. OnAppearing
 * loads existing notes once, and only in single-event mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviRo.ViewModels;
using PriviRo.Helpers;
using System.Windows.Input;
using PriviRo.Extensions;

namespace PriviRo.Views
{
    [XamlFilePath("Views/NotesPage.xaml")]
    public partial class NotesPage : ContentPage
    {
        public NotesLVM ViewModel
        {
            // Yields null when BindingContext holds anything other than a NotesLVM.
            get => BindingContext as NotesLVM;
            set => BindingContext = value;
        }
        private bool _isAdding = false;
        /// <summary>
        /// Glyph shown while not adding; the toggle command restores this same value.
        /// </summary>
        private string _fabGlyph = "\uF415";
        private readonly ActiveEventVM activeEvent;
        public string EventDescription => activeEvent.Description;
        
        public string EndPathLabel => activeEvent.EndPathLabel;
        public ObservableCollection<string> PathSegments { get; private set; }
        public ICommand ToggleNewNoteCommand { get; set; }

        public bool IsAdding
        {
            get => _isAdding;
            set
            {
                _isAdding = value;
                OnPropertyChanged(nameof(IsAdding));
            }
        }
        public string FABGlyph
        {
            get => _fabGlyph;
            set
            {
                _fabGlyph = value;
                OnPropertyChanged(nameof(FABGlyph));
            }
        }

        public NotesPage(ObservableCollection<string> path, ActiveEventVM ev)
        {
            ToggleNewNoteCommand = new Command(() =>
            {
                IsAdding = !IsAdding;
                // Each run alternates the state: from false, the first run sets IsAdding true and
                // shows the other glyph.
                FABGlyph = IsAdding ? "\xf54d" : "\xF415";
            });
            PathSegments = path;
            activeEvent = ev;
            InitializeComponent();
            // Set after InitializeComponent, because named XAML elements such as cvItems are
            // assigned there.
            cvItems.ItemTemplate = new DataTemplate(new NoteTemplateLoader().LoadDataTemplate);
            // activeEvent must be assigned before this line, since its ids key the view model.
            ViewModel = new NotesLVM(activeEvent.DeviceId, activeEvent.Id);
            ViewModel.OnVMMessage += async (ViewMessage msgType, string msg) =>
            {
                // SUCCESS confirms and closes the page; any other message type shows msg as an
                // error.
                if (msgType == ViewMessage.SUCCESS)
                {
                    await DisplayAlert("Info"._(), "NoteAdded"._(), "Ok"._());
                    await Navigation.PopAsync();
                }
                else
                {
                    await DisplayAlert("Error"._(), msg, "Ok"._());
                }
            };
        }

        private bool _multiSelect = false;

        public bool MultiSelect
        {
            get => _multiSelect;
            set
            {
                _multiSelect = value;
                OnPropertyChanged(nameof(MultiSelect));
            }
        }

        public ICommand AddMultiNoteCommand { get; private set; }

        private readonly List<ActiveEventVM> multiEvents;

        public NotesPage(ObservableCollection<string> path, List<ActiveEventVM> ev)
        {
            ToggleNewNoteCommand = new Command(() =>
            {
                IsAdding = !IsAdding;
                FABGlyph = IsAdding ? "\uF54D" : "\uF415";
            });
            // Marks list mode, so OnAppearing skips the automatic fetch.
            MultiSelect = true;
            PathSegments = path;
            // First() throws if the list is empty; only the device id is copied from it.
            activeEvent = new ActiveEventVM(new SellaNex.Data.FireDeviceEvent { DeviceId = ev.First().DeviceId });
            multiEvents = ev;
            AddMultiNoteCommand = new AsyncCommand(async () =>
            {
                // Null or empty text is rejected before any request is sent.
                if (string.IsNullOrEmpty(ViewModel.NewNote.Note))
                {
                    await DisplayAlert("Error"._(), "MessageTooShort"._(), "Ok"._());
                    return;
                }
                this.IsBusy = true;
                // A single call carries all selected event ids, and the returned header alone
                // decides success.
                var (header, _) = await App.API.AddDeviceEventNoteAsync(activeEvent.DeviceId, ViewModel.NewNote.Note, ViewModel.NewNote.IsSigned, multiEvents.Select(e => e.Id).ToArray());
                this.IsBusy = false;
                if (!header.Successful)
                {
                    await DisplayAlert("Error"._(), header.ErrMsg, "Ok"._());
                    return;
                }
                else
                    await DisplayAlert("Info"._(), "NoteAdded"._(), "Ok"._());
                await Navigation.PopAsync();
            });
            InitializeComponent();
            ViewModel = new NotesLVM(activeEvent.DeviceId, activeEvent.Id);
        }

        /// <summary>
        /// Keeps repeated appearances, such as returning from a pushed page, from fetching again.
        /// </summary>
        bool hasAppeared = false;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!hasAppeared)
            {
                if (!MultiSelect)
                {
                    // The callback returns false, so the timer fires once after half a second; the
                    // fetch is started but not awaited.
                    Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
                    {
                        ((AsyncCommand)ViewModel.FetchAllCommand).ExecuteAsync();
                        return false;
                    });
                }
                hasAppeared = true;
            }
        }
    }
}
