/*
 * Holds the notes attached to one event and a blank draft note for adding another. FetchAllCommand
 * loads the event's notes from App.API and rebuilds Notes in reversed order. AddNoteCommand posts
 * the draft's text and signed flag for the given system and event, then reports success or the
 * server's error through OnVMMessage. Both commands are disabled while IsBusy is set. EventNoteVM
 * wraps a single note model, writes edits straight into it and raises a change notification for
 * each edited property.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using SellaNex.Data;
using PriviRo.Extensions;
using PriviRo.Helpers;

namespace PriviRo.ViewModels
{
    public class NotesLVM : ABaseViewModel
    {
        public ICommand FetchAllCommand { get; private set; }
        public ICommand AddNoteCommand { get; private set; }

        public ObservableCollection<EventNoteVM> Notes { get; private set; } = new ObservableCollection<EventNoteVM>();
        public EventNoteVM NewNote { get; private set; } = new EventNoteVM(new SellaNex.Data.EventNote());

        public NotesLVM(uint systemId, ulong eventId)
        {
            FetchAllCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                var (msg, res) = await App.API.GetDeviceEventNotesAsync(eventId);
                // When the call fails or returns no notes, the current list is kept as it was
                // rather than emptied.
                if (msg.Successful && res != null && res.Length > 0)
                {
                    Notes.Clear();
                    // The list is cleared and refilled in the reverse of the server's order, so
                    // the last note returned appears first.
                    res.Reverse().ToList().ForEach((ev) => Notes.Add(new EventNoteVM(ev)));
                }
                IsBusy = false;
            }, (s) => !IsBusy);

            AddNoteCommand = new AsyncCommand(async () =>
            {
                if (string.IsNullOrEmpty(NewNote.Note))
                {
                    OnVMMessage(ViewMessage.ERROR, "NoteTooShort"._());
                    return;
                }

                IsBusy = true;
                // The note is linked to this one event by passing its id as a single-element
                // array.
                var (msg, id) = await App.API.AddDeviceEventNoteAsync(systemId, NewNote.Note, NewNote.IsSigned, new ulong[] { eventId });
                IsBusy = false;
                if (!msg.Successful)
                    OnVMMessage(ViewMessage.ERROR, msg.ErrMsg);
                else
                    OnVMMessage(ViewMessage.SUCCESS, string.Empty);
            }, (s) => !IsBusy);
        }
    }

    public class EventNoteVM : ABaseViewModel
    {
        private SellaNex.Data.EventNote model;

        /// <summary>
        /// Reading Timestamp takes NoteDate.Value, so it requires the model's NoteDate to hold a
        /// value.
        /// </summary>
        public System.DateTime Timestamp { get => model.NoteDate.Value; set { model.NoteDate = value; OnPropertyChanged("Timestamp"); } }
        public string Note { get => model.Note; set { model.Note = value; OnPropertyChanged("Note"); } }
        public bool IsSigned { get => model.Signed; set { model.Signed = value; OnPropertyChanged("IsSigned"); } }
        public string Firstname { get => model.Firstname; set { model.Firstname = value; OnPropertyChanged("Firstname"); } }
        public string Lastname { get => model.Lastname; set { model.Lastname = value; OnPropertyChanged("Lastname"); } }
        public string Fullname => model.Firstname + " " + model.Lastname;

        public EventNoteVM(SellaNex.Data.EventNote evNote)
        {
            this.model = evNote;
        }
    }
}
