/*
 * Drives a page listing active events, with expandable rows and per-event navigation. The
 * constructor builds four commands that each take an ActiveEventVM. Opening details first
 * deep-loads the event's system through SystemsVM.Instance if needed, then resolves the system and
 * panel and picks a destination page from the event's ObjectType. Tapping a row expands it and
 * collapses any other expanded row, animating row height and opacity. While the page is visible, a
 * five-second timer refreshes the view model and a SystemsVM property listener flags WS
 * invalidation at most once every two seconds; both stop when the page disappears.
 */
using Rg.Plugins.Popup.Extensions;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviRo.Extensions;
using PriviRo.ViewModels;
using PriviRo.Helpers;
using SellaNex;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

namespace PriviRo.Views
{
    public partial class ActiveEventsPage : ContentPage
    {
        public ActiveEventsLVM ViewModel { get => BindingContext as ActiveEventsLVM; set => BindingContext = value; }
        /// <summary>
        /// stoppedSyncing starts true so the first OnAppearing starts the refresh timer; it turns
        /// true again only when that timer's callback sees keepSyncingBadges false and ends itself.
        /// </summary>
        bool alreadyAppeared, keepSyncingBadges, wsEventWatching, stoppedSyncing = true;

        /// <summary>
        /// Each event row is given 120 units, so three events give 360; the constructor raises this
        /// property again whenever Events changes.
        /// </summary>
        public int CollectionViewHeight => 120 * ViewModel.Events.Count;

        public ICommand SelectionChCommand { get; private set; }
        public ICommand OpenDetailCommand { get; private set; }
        public ICommand OpenMapCommand { get; private set; }
        public ICommand RequestSnapshotCommand { get; private set; }

		public ActiveEventsPage(ActiveEventsLVM activeElemLVM)
		{
            // Events without a panel id are ignored. If deep-loaded status is unknown or false,
            // the system is deep-loaded first, with IsBusy set around the wait. An error alert
            // appears when the panel or system is missing, the system is offline, or there is no
            // object id.
            OpenDetailCommand = new AsyncCommand<ActiveEventVM>(async (e) =>
            {
                if (!e.PanelId.HasValue)
                    return;

                var deep = SystemsVM.Instance.IsSystemDeeplyLoaded(e.DeviceId);
                if (!deep.HasValue || !deep.Value)
                {
                    ViewModel.IsBusy = true;
                    await SystemsVM.Instance.DeepLoadSystem(e.DeviceId);
                    ViewModel.IsBusy = false;
                }

                var fs = SystemsVM.Instance.GetFireSystem(e.DeviceId);
                var fp = SystemsVM.Instance.GetFirePanel(SellaNexHelper.ComposePanelUId(e.DeviceId, e.PanelId.Value));
                if (fp == null || fs == null || !fs.IsOnline || !e.ObjectId.HasValue)
                    await DisplayAlert(
                        "Error"._(),
                        "UnreachablePoint"._(),
                        "Ok"._()
                        );
                else
                {
                    // Devices need a resolved fire point. Loops and zones receive
                    // DetailPathSegments, while the remaining types receive PathSegments. An
                    // ObjectType matching no branch does nothing.
                    if (SellaNexHelper.IsDevice(e.ObjectType))
                    {
                        var point = SystemsVM.Instance.GetFirePoint(e.ObjectId.Value);
                        if (point != null)
                            await Navigation.PushAsync(new PointDetailPage(e.DetailPathSegments,
                                new FirePointVM(point, new FirePanelVM(fp, new FireSystemVM(fs)))));
                        else
                            await DisplayAlert(
                                "Error"._(),
                                "UnreachablePoint"._(),
                                "Ok"._()
                                );
                    }
                    else if (e.ObjectType == FireItem.LOOP)
                        await Navigation.PushAsync(new LoopsPage(e.DetailPathSegments,
                            new LoopsVM(new FirePanelVM(fp, new FireSystemVM(fs)), new List<ulong> { e.ObjectId.Value }))
                        );
                    else if (e.ObjectType == FireItem.ZONE)
                        await Navigation.PushAsync(new ZonesPage(e.DetailPathSegments,
                            new ZonesVM(new FirePanelVM(fp, new FireSystemVM(fs)), false, new List<ulong> { e.ObjectId.Value }))
                        );
                    else if (e.ObjectType == FireItem.GROUP)
                        await Navigation.PushAsync(new GroupsPage(e.PathSegments,
                            new GroupsVM(new FirePanelVM(fp, new FireSystemVM(fs)), new List<ulong> { e.ObjectId.Value }))
                        );
                    else if (e.ObjectType == FireItem.TIMER)
                        await Navigation.PushAsync(new TimersPage(e.PathSegments,
                            new TimersVM(new FirePanelVM(fp, new FireSystemVM(fs)), new List<ulong> { e.ObjectId.Value }))
                        );
                    else if (e.ObjectType == FireItem.DIALER)
                        await Navigation.PushAsync(new DialersPage(e.PathSegments,
                            new DialerVM(new FirePanelVM(fp, new FireSystemVM(fs))))
                        );
                    else if (e.ObjectType == FireItem.EXTINCTION)
                        await Navigation.PushAsync(new ExtinctionsPage(e.PathSegments,
                            new ExtinctionsVM(new FirePanelVM(fp, new FireSystemVM(fs)), e.ObjectId.Value))
                        );
                }
			});

            // Has the same panel-id and deep-load steps as the detail command, but needs an object
            // id before any loading. It opens the system map on that object.
            OpenMapCommand = new AsyncCommand<ActiveEventVM>(async (e) =>
            {
                if (!e.PanelId.HasValue)
                    return;

                if (!e.ObjectId.HasValue)
                {
                    await DisplayAlert(
                        "Error"._(),
                        "UnreachablePoint"._(),
                        "Ok"._()
                        );
                    return;
                }

                var deep = SystemsVM.Instance.IsSystemDeeplyLoaded(e.DeviceId);
                if (!deep.HasValue || !deep.Value)
                {
                    ViewModel.IsBusy = true;
                    await SystemsVM.Instance.DeepLoadSystem(e.DeviceId);
                    ViewModel.IsBusy = false;
                }

                var fs = SystemsVM.Instance.GetFireSystem(e.DeviceId);
                var fp = SystemsVM.Instance.GetFirePanel(SellaNexHelper.ComposePanelUId(e.DeviceId, e.PanelId.Value));
                await Navigation.PushAsync(new SystemMapPage(new FireSystemVM(fs), e.ObjectId.Value, e.ObjectType, false));
            }
            );

            RequestSnapshotCommand = new AsyncCommand<ActiveEventVM>(async (e) =>
            {
                if (!e.PanelId.HasValue)
                    return;

                if (!e.ObjectId.HasValue)
                {
                    await DisplayAlert(
                        "Error"._(),
                        "UnreachablePoint"._(),
                        "Ok"._()
                        );
                    return;
                }

                // The last argument is true only for zones, so the popup can tell a zone snapshot
                // from a single object's snapshot.
                await Navigation.PushPopupAsync(new SnapshotPopup(e.DeviceId, e.ObjectId.Value, e.ObjectType == FireItem.ZONE));
            }
            );

            // SelectionChangedCommand handler: clearing SelectedItem first lets the same row be
            // tapped again. The null check catches the selection change caused by that clear. Rows
            // with no detail path that are not interactable are never expanded.
            SelectionChCommand = new Command<ActiveEventVM>((e) =>
            {
                cvItems.SelectedItem = null;
                if (e == null || (e.DetailPathSegments.Count == 0 && !e.IsInteractable))
                    return;

                if (!e.IsExpanded)
                {
                    foreach (var other in ViewModel.Events)
                        if (other != e && other.IsExpanded)
                            DoAnim(other, 0, 250);
                    // IsExpanded is set before the animation starts, whereas collapsing clears it
                    // only when the animation finishes.
                    e.IsExpanded = true;
                    DoAnim(e, 40, 250);
                }
                else
                    DoAnim(e, 0, 250);
            });

			// The commands are assigned before InitializeComponent, so anything bound to them
			// during XAML loading already finds them.
			ViewModel = activeElemLVM;
            InitializeComponent();
            cvItems.ItemTemplate = new DataTemplate(CreateEventItemView);
            // Row templates are built in code through CreateEventItemView rather than in XAML.
            ViewModel.Events.CollectionChanged += (s, a) => OnPropertyChanged(nameof(CollectionViewHeight));
		}

        /// <summary>
        /// Starts at MinValue, so the first invalidation always passes the two-second check.
        /// </summary>
        DateTime LastWSCheck = DateTime.MinValue;

        /// <summary>
        /// Only acts after the page has appeared once. Repeated invalidations within two seconds of
        /// the last accepted one are dropped, so ViewModel.WSInvalidated is set at most once per
        /// window.
        /// </summary>
        private void WSInvalidated_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!alreadyAppeared)
                return;

            if (e.PropertyName == nameof(SystemsVM.WSInvalidated) && SystemsVM.Instance.WSInvalidated)
            {
                if ((DateTime.Now - LastWSCheck).TotalSeconds > 2)
                {
                    LastWSCheck = DateTime.Now;
                    ViewModel.WSInvalidated = true;
                }
            }
        }

        private void DoAnim(ActiveEventVM ce, int toValue, int duration)
        {
            // Animates RowHeight from its current value to toValue in 16 ms steps. When it ends,
            // IsExpanded becomes true for a nonzero target and false for 0. Animation names
            // include the event Id, so each row's animations are kept separate.
            new Animation(
                (double v) =>
                {
                    ce.RowHeight = (int)v;
                },
                ce.RowHeight, toValue)
                .Commit(this, "SimpleAnim" + ce.Id, 16, (uint)duration,
                Easing.Linear, (double v, bool f) => ce.IsExpanded = toValue != 0);
            // Opacity targets toValue capped at 1, so expanding to 40 fades the row to 1 and
            // collapsing to 0 fades it out.
            new Animation(
                (double v) =>
                {
                    ce.RowOpacity = v;
                },
                ce.RowOpacity, toValue > 1 ? 1 : toValue)
                .Commit(this, "SimpleOpAnim" + ce.Id, 16, (uint)duration);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The initial fetch happens only on the first appearance. It runs once after half a
            // second, because the callback returns false.
            if (!alreadyAppeared)
            {
                // on timer start fetch all elements will be called
                Device.StartTimer(TimeSpan.FromSeconds(0.5), () => { ViewModel.FetchAllCommand.Execute(null); return false; });
                alreadyAppeared = true;
            }

            keepSyncingBadges = true;
            if (stoppedSyncing)
            {
                // The callback refreshes while keepSyncingBadges holds and keeps the timer alive.
                // Once the flag is false it sets stoppedSyncing and returns false, which ends the
                // timer. A later appearance can then start a new one.
                Device.StartTimer(TimeSpan.FromSeconds(5), () =>
                {
                    if (keepSyncingBadges)
                        ((AsyncCommand)ViewModel.RefreshCommand).ExecuteAsync();
                    return !(stoppedSyncing = !keepSyncingBadges);
                });
            }

            // wsEventWatching keeps the handler subscribed at most once, however often the page
            // appears.
            if (!wsEventWatching)
            {
                SystemsVM.Instance.PropertyChanged += WSInvalidated_PropertyChanged;
                wsEventWatching = true;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Refreshing is not stopped at once; the running timer ends at its next tick, when it
            // reads this flag.
            keepSyncingBadges = false;

            if (wsEventWatching)
            {
                // Unsubscribing here means WS invalidations are ignored while the page is hidden.
                SystemsVM.Instance.PropertyChanged -= WSInvalidated_PropertyChanged;
                wsEventWatching = false;
            }
        }
    }
}
