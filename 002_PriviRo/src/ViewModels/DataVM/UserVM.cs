/*
 * Exposes the signed-in user's profile fields and avatar for binding, with each field writing
 * through to the User model. Fetch loads the user info, resets the backup, then loads the avatar
 * thumbnail; if that fails it uploads a default image downloaded over HTTP and retries once.
 * ChangeAvatarCommand checks storage permission, lets the user pick a photo, uploads it and
 * reloads the thumbnail, keeping IsBusy set while it runs. Update saves the model and refreshes
 * the backup, while Create and Delete throw NotSupportedException.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;
using Newtonsoft.Json.Linq;
using PriviRo.Helpers;
using PriviRo.ViewModels.Foundation;
using SellaNex;
using SellaNex.Data;
using Xamarin.Forms;
using System.Windows.Input;
using Plugin.Media;
using Microsoft.AppCenter.Crashes;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System.Net.Http;

namespace PriviRo.ViewModels.DataVM
{
	public class UserVM : ACRUDElement<User>
    {
        public string Firstname{get{return model.Firstname;} set{model.Firstname= value; OnPropertyChanged("Firstname");}}
        public string Lastname{get{return model.Lastname;} set{model.Lastname= value; OnPropertyChanged("Lastname");}}
        public string Mobile{get{return model.Mobile;} set{model.Mobile= value; OnPropertyChanged("Mobile");}}
        public string Phone{get{return model.Phone;} set{model.Phone= value; OnPropertyChanged("Phone");}}
        public string Email{get{return model.Email;} set{model.Email= value; OnPropertyChanged("Email");}}
		private ImageSource _avatar;
		public ImageSource Avatar { get { return _avatar; } set { _avatar = value; OnPropertyChanged("Avatar"); } }
		/// <summary>
		/// Holds a separate copy of the thumbnail bytes and is set only after a picked photo is
		/// uploaded.
		/// </summary>
		public MemoryStream AvatarStream { get; private set; }
		public ICommand ChangeAvatarCommand { get; private set; }

		public UserVM()
		{
			// The can-execute check blocks reentry while IsBusy is set, and the error callback
			// clears IsBusy if the body throws.
			ChangeAvatarCommand = new AsyncCommand(async () => {
				IsBusy = true;
				PermissionStatus pstatus = await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>();
				// Permission is requested only when not already granted; if it is still denied,
				// the command ends without any message.
				if (pstatus != PermissionStatus.Granted)
					pstatus = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();
				if (pstatus == PermissionStatus.Granted) {
					MediaFile photo = await CrossMedia.Current.PickPhotoAsync();
					if (photo != null) {
						// The picked photo's stream is disposed right after the upload; the
						// thumbnail reload that follows decides whether Avatar changes.
						using (var photoStream = photo.GetStream())
							await App.API.SetAvatarAsync(photoStream);
						var response = await App.API.GetAvatarAsync(ImageType.THUMBNAIL);
						var header = response.Item1;
						Stream binaryData = response.Item2;
						if (header.Successful && binaryData != null) {
							// The reply stream is cast to MemoryStream, and each FromStream call
							// builds a fresh stream from its bytes so the image can be read more
							// than once.
							AvatarStream = new MemoryStream(((MemoryStream)binaryData).ToArray());
							Avatar = ImageSource.FromStream(() => new MemoryStream(((MemoryStream)binaryData).ToArray()));
						}
					}
				}
				IsBusy = false;
			}, (canEx) => !IsBusy, (ex) => IsBusy = false);

			model = new User();
		}

        public override async Task<bool> Fetch()
		{
			try
			{
                var x = await App.API.GetUserInfoAsync();
                var h = x.Item1;
                var u = x.Item2;
				// A failed user-info reply is replaced by a cannot-connect read error instead of
				// being stored as received, unlike in Update.
				if (!h.Successful) {
					LastError = ReplyHeader.ConstructReplyHeader(TalmenexAPI.MakeJObjectHeader(Consts.CANNOTCONNECT_STATUSCODE, "Read Error"));
					return false;
				}
				ReplaceModel(u, true);
				BackupModel(new User());
				// Cleared first so the previous avatar is not shown while the new one loads or if
				// loading fails.
				Avatar = null;
				var response = await App.API.GetAvatarAsync(ImageType.THUMBNAIL);
				var header = response.Item1;
				var binaryData = response.Item2;
				if (!header.Successful) {
					// With no avatar on the server, a default image is downloaded and uploaded,
					// and the thumbnail is then fetched again; failure at either step returns
					// false.
					var hh = await App.API.SetAvatarAsync(await new HttpClient().GetStreamAsync(App.CloudUrl("/img/test-user-photo.png", "https://assets.example/img/test-user-photo.png")));
					if(!hh.Item1.Successful) {
						LastError = ReplyHeader.ConstructReplyHeader(TalmenexAPI.MakeJObjectHeader(Consts.CANNOTCONNECT_STATUSCODE, "Avatar Error"));
						return false;
					}
					response = await App.API.GetAvatarAsync(ImageType.THUMBNAIL);
					header = response.Item1;
					binaryData = response.Item2;
					if (!header.Successful) {
						LastError = ReplyHeader.ConstructReplyHeader(TalmenexAPI.MakeJObjectHeader(Consts.CANNOTCONNECT_STATUSCODE, "Avatar Error"));
						return false;
					}
				}
				// Runs only after a successful thumbnail reply, from the first request or the
				// retry.
				Avatar = ImageSource.FromStream(() => new MemoryStream(((MemoryStream)binaryData).ToArray()));
                return true;
			} catch(Exception ex) { LastError = ReplyHeader.ConstructReplyHeader(TalmenexAPI.MakeJObjectHeader(Consts.CANNOTCONNECT_STATUSCODE, "Read Catch Error. " + ex.Message + " " + ex.InnerException)); return false; }
		}
		public override async Task<bool> Update()
		{
			try
			{
				var r = await App.API.SetUserInfoAsync(model);
				// As in Fetch elsewhere, the not-configured status code counts as a successful
				// save.
				if (r.Successful || (r.StatusCode == Consts.APINOTCONFIGURED_STATUSCODE))
				{
					BackupModel();
					return true;
				}
				LastError = r;
				return false;
			} catch { LastError = ReplyHeader.ConstructReplyHeader(TalmenexAPI.MakeJObjectHeader(Consts.CANNOTCONNECT_STATUSCODE, "Write Error")); return false; }
		}
		public override Task<bool> Create() { throw new NotSupportedException(); }
		public override Task<bool> Delete() { throw new NotSupportedException(); }
		/// <summary>
		/// Close and Restore both restore from the backup and differ only in the flag passed to
		/// RestoreModel.
		/// </summary>
		public override void Close() { RestoreModel(false); }
		public void Restore() { RestoreModel(true); }
    }
}
