/*
 * A Xamarin.Forms page that acts as its own binding source: it holds a date range, an
 * only-unsigned flag, note text and a signed flag, and notifies bindings when any of them changes.
 * AddNoteCommand sends these values with the system id to App.API.AddDeviceEventNoteAsync. It then
 * either shows the error message or shows the number of signed events and closes the page.
 */
using System;
using PriviRo.Extensions;
using PriviRo.Helpers;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace PriviRo.Views
{
    public partial class NoteSignByDatePage : ContentPage
    {
        /// <summary>
        /// Both dates start at the current local clock time, tagged as UTC. SpecifyKind changes
        /// only the kind and does not shift the time, so 14:00 local becomes 14:00 tagged UTC.
        /// </summary>
        private DateTime _fromDate = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Utc);
        private DateTime _toDate = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Utc);
        private bool _onlyUnsigned = true;


        public NoteSignByDatePage ViewModel
        {
            // Returns null if BindingContext holds anything other than this page type.
            get => BindingContext as NoteSignByDatePage;
            set => BindingContext = value;
        }

        public ObservableCollection<string> PathSegments { get; private set; }

        public DateTime FromDate
        {
            get => _fromDate;
            set
            {
                // Every assigned value is relabelled the same way, whatever kind it arrived with.
                _fromDate = DateTime.SpecifyKind(value, DateTimeKind.Utc);
                OnPropertyChanged(nameof(FromDate));
            }
        }

        public DateTime ToDate
        {
            get => _toDate;
            set
            {
                _toDate = DateTime.SpecifyKind(value, DateTimeKind.Utc);
                OnPropertyChanged(nameof(ToDate));
            }
        }

        public bool OnlyUnsigned
        {
            get => _onlyUnsigned;
            set
            {
                _onlyUnsigned = value;
                OnPropertyChanged(nameof(OnlyUnsigned));
            }
        }

        private string _note;
        public string Note
        {
            get => _note;
            set
            {
                _note = value;
                OnPropertyChanged(nameof(Note));
            }
        }

        private bool _isSigned;
        public bool IsSigned
        {
            get => _isSigned;
            set
            {
                _isSigned = value;
                OnPropertyChanged(nameof(IsSigned));
            }
        }

        public ICommand AddNoteCommand { get; private set; }

        public NoteSignByDatePage(ObservableCollection<string> path, uint systemId)
        {
            PathSegments = path;

            AddNoteCommand = new AsyncCommand(async () => {
                // The OnlyUnsigned flag is inverted before it is passed.
                var (result, signedCount) = await App.API.AddDeviceEventNoteAsync(systemId, Note, IsSigned, null, !OnlyUnsigned, FromDate, ToDate);

                if (!result.Successful)
                {
                    await DisplayAlert(LocalizationWorker._("Error"), result.ErrMsg, LocalizationWorker._("Ok"));
                    // Returning here skips PopAsync, so after a failure the page stays open with
                    // its inputs kept.
                    return;
                }
                else
                {
                    await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("SignedEventsAmount") + ": " + signedCount.ToString(), LocalizationWorker._("Ok"));
                }

                await Navigation.PopAsync();
            });


            InitializeComponent();
            
            // AddNoteCommand raises no change notification, so it has to exist before the page
            // becomes its own BindingContext.
            ViewModel = this;
        }
    }
}
