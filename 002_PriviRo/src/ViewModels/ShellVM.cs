/*
 * Runs the app shell's flyout: it shows the signed-in user's name and role, loads the user's
 * avatar in the background, and exposes commands for a hidden page, logout and a support email.
 * Logout closes the API session when the API is initialized, clears the "sesstok" and "servmode"
 * secure-storage keys and swaps the main page for the login page. The avatar is cached in a local
 * file, and the "avatarts" key in the form "userId|ISO timestamp" records which user and version
 * it belongs to. A 3.5-second timer samples App.API.LastStatus into APIStatusColor. That
 * property's setter raises a connectivity alert and, on an uninitialized API, runs the logout
 * command.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Input;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using System.Diagnostics;
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.DependencyServices;
using SellaNex;
using SellaNex.Data;
using System.Threading.Tasks;
using PriviRo.Views;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System.Collections.Generic;

namespace PriviRo.ViewModels
{
    public partial class ShellVM : ABaseViewModel
    {
        /// <summary>
        /// Counts taps on the hidden-page command and is reset to zero only after the modal page
        /// has been pushed.
        /// </summary>
        private int hiddenPageCounter;
        /// <summary>
        /// Nothing in this class clears this flag, so logout runs at most once per instance of this
        /// view model.
        /// </summary>
        private bool logoutLock;

        public ShellVM()
        {
            // Starting at White lets the first non-green status raise the alert, because the
            // setter alerts only when leaving Green or White.
            APIStatusColor = Color.White;

            HiddenPageCommand = new AsyncCommand(async () =>
            {
                // The pre-increment means the tenth execution reaches 10 and opens the page.
                if (++hiddenPageCounter == 10)
                {
                    await Shell.Current.Navigation.PushModalAsync(new HiddenPage());
                    hiddenPageCounter = 0;
                }
            });

            LogoutCommand = new AsyncCommand(async () =>
            {
                if (logoutLock)
                {
                    return;
                }

                // The flag is set before any await, so a second tap during the API calls below
                // returns immediately.
                logoutLock = true;
                Shell.Current.FlyoutIsPresented = false;

                // Server teardown happens only when the API is initialized, in this order: close
                // the websocket, deactivate push for this device's token, then unregister the
                // client. The local keys are removed in every case.
                if (App.API != null && App.API.Initialized)
                {
                    await App.API.WSCloseConnection();
                    await App.API.DeactivatePushAsync(DependencyService.Get<IPushNotification>().GetToken(), Device.RuntimePlatform == Device.Android ? SellaNex.DeviceType.ANDROID : SellaNex.DeviceType.IOS);
                    await App.API.UnregisterClientAsync();
                }

                SecureStorage.Remove("sesstok");
                SecureStorage.Remove("servmode");
                Application.Current.MainPage = new LoginPage();
            });

            SupportCommand = new AsyncCommand(async () =>
            {
                Shell.Current.FlyoutIsPresented = false;

                // The body starts with two blank lines for the user's own text, followed by the
                // app version and the device name, model, type, idiom, platform and OS version.
                var email = new EmailMessage("", Environment.NewLine + Environment.NewLine + "---" + Environment.NewLine + "Version: " + Version + Environment.NewLine +
                    "Info: " + DeviceInfo.Name + " " + DeviceInfo.Manufacturer + " " + DeviceInfo.Model
                    + " (" + DeviceInfo.DeviceType.ToString() + " " + DeviceInfo.Idiom.ToString() + ") " + DeviceInfo.Platform.ToString() + " " + DeviceInfo.VersionString, "support@vendor.example");

                // After a crash in the previous session, the subject is replaced, a localized
                // prompt is prepended to the body, and a crash file written to the cache directory
                // is attached.
                if (await Crashes.HasCrashedInLastSessionAsync())
                {
                    email.Subject = "Crash Report";
                    email.Body = "DescribeLastCrash"._() + email.Body;

                    string crashReportAttachment = Path.Combine(FileSystem.CacheDirectory, "CrashReport.txt");
                    ErrorReport errorDetails = await Crashes.GetLastSessionCrashReportAsync();
                    // The file holds the Android stack trace on Android, the signal on iOS and
                    // nothing on other platforms, followed by the managed stack trace.
                    File.WriteAllText(crashReportAttachment, ((Device.RuntimePlatform == Device.Android) ? errorDetails.AndroidDetails.StackTrace : (Device.RuntimePlatform == Device.iOS) ? errorDetails.iOSDetails.Signal : "") +
                        Environment.NewLine + errorDetails.StackTrace);
                    email.Attachments.Add(new EmailAttachment(crashReportAttachment));
                }

                // Compose failures go to the view as an error message with the contact address.
                // The "(2)" prefix marks a general failure, as distinct from an unsupported
                // feature.
                try
                {
                    await Email.ComposeAsync(email);
                }
                catch (FeatureNotSupportedException)
                {
                    OnVMMessage.Invoke(ViewMessage.ERROR,
                           "FeatureNotSupported"._() + "\nEmail: " + App.EMAIL_CONTACT);
                }
                catch (Exception)
                {
                    OnVMMessage.Invoke(ViewMessage.ERROR, 
                           "(2)" + "FeatureNotSupported"._() + "\nEmail: " + App.EMAIL_CONTACT);
                }
            });

            // The role text is a localized lookup of "_" plus the role id, so role 3 uses the key
            // "_3" and appears on the line below the user's full name.
            UserInfo = String.Concat(App.CurrentUser.Firstname, " ", App.CurrentUser.Lastname, Environment.NewLine, ("_" + App.CurrentUser.Role_Id.ToString())._());

            // This task is not awaited, so the avatar appears whenever the cache check or download
            // finishes.
            var avatarSetterTask = Task.Run(async () =>
            {
                var oldAvatarTimestamp = await SecureStorage.GetAsync("avatarts");
                var localAppdataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var fileName = Path.Combine(localAppdataFolder, "avatar.img");

                DateTime? oldAvatarDate;
                bool valid;
                // A missing value, or one without '|', leaves valid true but the date null, and
                // that forces a download below.
                if (!String.IsNullOrEmpty(oldAvatarTimestamp) && oldAvatarTimestamp.Contains('|'))
                {
                    var oldAvatarTimestampSplit = oldAvatarTimestamp.Split('|');
                    valid = uint.Parse(oldAvatarTimestampSplit[0]) == App.CurrentUser.Id;
                    oldAvatarDate = DateTime.Parse(oldAvatarTimestampSplit[1], null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
                }
                else
                {
                    valid = true;
                    oldAvatarDate = null;
                }
                // A download happens when the cache belongs to another user, has no date, differs
                // from a non-null server timestamp, or the file is missing. For example, a stored
                // "42|…" while the current user is 7 makes valid false.
                if (!valid || !oldAvatarDate.HasValue || (App.CurrentUser.AvatarTimestamp.HasValue && oldAvatarDate != App.CurrentUser.AvatarTimestamp) || !File.Exists(fileName))
                {
                    (ReplyHeader header, Stream binaryData) = await App.API.GetAvatarAsync(ImageType.THUMBNAIL);

                    if (header.Successful)
                    {
                        // The bytes stay in memory so the image factory can build a fresh stream
                        // on every call.
                        var avatarBytes = ((MemoryStream)binaryData).ToArray();
                        // A failed file write is ignored, and the avatar is still shown from the
                        // bytes in memory.
                        try { await File.WriteAllBytesAsync(fileName, avatarBytes); } catch (IOException) { }
                        Avatar = ImageSource.FromStream(() => new MemoryStream(avatarBytes));
                        // The stored timestamp comes from freshly fetched user info, so the next
                        // start compares against the server's value.
                        var response = await App.API.GetUserInfoAsync();
                        if (response.replyHeader.Successful && response.User.AvatarTimestamp.HasValue)
                        {
                            await SecureStorage.SetAsync("avatarts", App.CurrentUser.Id.ToString() + "|" + response.User.AvatarTimestamp.Value.ToString("O"));
                        }
                    }
                    else
                    {
                        // After a failed download, MinValue is recorded so a date is present. It
                        // will differ from any real server timestamp, which causes a retry on the
                        // next start.
                        await SecureStorage.SetAsync("avatarts", App.CurrentUser.Id.ToString() + "|" + DateTime.MinValue.ToString("O"));
                    }
                }
                else if (oldAvatarDate.HasValue)
                {

                    // When the cache is current but the server reports no avatar timestamp, the
                    // cached file and the stored key are both discarded.
                    if (!App.CurrentUser.AvatarTimestamp.HasValue)
                    {
                        try { File.Delete(fileName); } catch (IOException) { }
                        SecureStorage.Remove("avatarts");
                    }
                    else
                    {
                        try
                        {
                            var avatarBytes = File.ReadAllBytes(fileName);
                            Avatar = ImageSource.FromStream(() => new MemoryStream(avatarBytes));
                        }
                        catch (IOException) { }
                    }
                }
            });

            // The color changes only when two consecutive samples agree. With samples OK,
            // ONLY_WS_FAULT, OK the color stays the same, while ONLY_WS_FAULT seen twice turns it
            // yellow. The timer stops once the callback returns false, which happens when
            // App.API.Initialized is false.
            var status = App.API.LastStatus;
            Device.StartTimer(TimeSpan.FromSeconds(3.5), () =>
            {
                var newstatus = App.API.LastStatus;
                if (status == newstatus)
                {
                    APIStatusColor = newstatus switch
                    {
                        APIStatus.UNINITIALIZED => Color.Purple,
                        APIStatus.REST_AND_WS_FAULT => Color.Red,
                        APIStatus.ONLY_REST_FAULT => Color.Orange,
                        APIStatus.ONLY_WS_FAULT => Color.Yellow,
                        APIStatus.OK => Color.Green,
                        _ => Color.Black
                    };
                }
                status = newstatus;
                return App.API.Initialized;
            });
        }

        public ICommand LogoutCommand { get; private set; }
        public ICommand SupportCommand { get; private set; }
        public ICommand HiddenPageCommand { get; private set; }

        private string _userInfo;
        public string UserInfo
        {
            get
            {
                return _userInfo;
            }
            set
            {
                _userInfo = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This property has no backing field, so the Avatar setter raises its change notification.
        /// </summary>
        public bool NullAvatar => Avatar == null;

        private ImageSource _avatar;
        public ImageSource Avatar
        {
            get
            {
                return _avatar;
            }
            set
            {
                _avatar = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(NullAvatar));
            }
        }

        public string Version => App.Version;

        private Color _apiStatusColor;
        public Color APIStatusColor
        {
            get => _apiStatusColor;
            set
            {
                // Assigning the current color again does nothing, so alerts and logout fire only
                // when the status actually changes.
                if (value != APIStatusColor)
                {
                    if (value != Color.Green)
                    {
                        // The alert appears only when leaving Green or White, so moving between
                        // fault colors does not alert again. The error code shown is the numeric
                        // value of the current status.
                        if (APIStatusColor == Color.Green || APIStatusColor == Color.White)
                        {
                            try
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    try
                                    {
                                        Shell.Current?.DisplayAlert(
                                            "Error"._(),
                                            "ConnectivityError"._() + ": Error Code " + ((int)App.API.LastStatus).ToString(),
                                            "Ok"._());
                                    }
                                    catch (TargetInvocationException ex)
                                    {
                                        Crashes.TrackError(new Exception("ShellVM Exception (TargetInvocationException handled) " + ex.Message, ex));
                                    }
                                });
                            }
                            catch (Exception ex)
                            {
                                Crashes.TrackError(new Exception("ShellVM Exception " + ex.Message, ex));
                            }
                        }
                    }
                    // An uninitialized API triggers logout without waiting for it, and logoutLock
                    // keeps later triggers from running it again.
                    if (App.API.LastStatus == APIStatus.UNINITIALIZED)
                    {
                        (LogoutCommand as AsyncCommand)?.ExecuteAsync();
                    }
                    _apiStatusColor = value;
                    OnPropertyChanged(nameof(APIStatusColor));
                }
            }
        }
    }
}
