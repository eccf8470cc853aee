using System;
using System.Net.Http;
using System.Windows;
using BellaLor.App.ViewModels;
using BellaLor.Core;
using BellaLor.Protocol;

namespace BellaLor.App.Views;

// The licence list: the plans on offer, each priced by the server, seated on the licence already held.
public partial class LicenceStoreDialog
{
	private static readonly HttpClient Http = new();
	private readonly LicenceStoreViewModel _model = new(Http);

	public LicenceStoreDialog(string surface)
		: this(afterRun: null, surface)
	{
	}

	// What this machine tells the licence list about the batch it had just run.
	public sealed record AfterRun(int Installed, int StillSelected);

	public LicenceStoreDialog(AfterRun? afterRun, string surface = "after-batch")
	{
		InitializeComponent();
		Title = Strings.LicenceStoreDialog_Title;
		_surface = surface;

		// The size depends on what is in the ladder, which is still unknown on the first
		// frame - watching the size picks the move up again.
		SizeChanged += Recentre;

		DataContext = _model;
		// Collapses Intro, so the lines Speak writes there later stay hidden after a batch.
		if (afterRun is not null) ShowAfterRun(afterRun);

		Loaded += async (_, _) => await LoadAsync();
	}

	// Opened because this machine has just finished a batch: it names what the batch came to,
	// and what has been left waiting.
	private void ShowAfterRun(AfterRun run)
	{
		Intro.Visibility = Visibility.Collapsed;
		AfterRunIntro.Visibility = Visibility.Visible;
		AfterRunHeadline.Text = string.Format(Strings.LicenceStoreDialog_BatchDone, Drivers(run.Installed), Drivers(run.StillSelected));

		CapText.Text = string.Format(Strings.LicenceStoreDialog_CapUsed, Drivers(run.StillSelected));
		CapStrip.Visibility = Visibility.Visible;

		AppLog.Info(LogArea.UI, $"licence list opened after a run: {run.Installed} installed, {run.StillSelected} waiting");
	}

	/// <summary>
	/// Only exactly one takes the singular form; zero uses the plural format.
	/// </summary>
	private static string Drivers(int count) => count == 1 ? Strings.Common_OneDriver : string.Format(Strings.Common_Drivers, count);

	// Opened with a licence state already worked out: the fetch is not asked again.
	private LicenceWindow? _seeded;
	private readonly string _surface;

	/// <summary>
	/// The initializer sets _seeded only after the constructor has run. This works because
	/// LoadAsync waits for Loaded, which comes later.
	/// </summary>
	public static LicenceStoreDialog Seeded(LicenceWindow? state, string surface) => new(afterRun: null, surface) { _seeded = state };

	private async System.Threading.Tasks.Task LoadAsync()
	{
		if (_seeded is { } state)
		{
			_model.Seed(state);
			LoadingText.Visibility = Visibility.Collapsed;
			Speak();
			Rungs.ItemsSource = _model.Rungs;
			return;
		}

		AppLog.Info(LogArea.UI, "licence list opening from " + _surface);
		await _model.LoadAsync(_surface);
		LoadingText.Visibility = Visibility.Collapsed;

		if (_model.IsUnavailable)
		{
			UnavailableText.Text = Strings.LicenceStoreDialog_PricesUnavailable;
			UnavailableText.Visibility = Visibility.Visible;
			AppLog.Warn(LogArea.UI, "licence list from " + _surface + " has nothing to show - every arm disabled, or the server did not answer");
			// With no rungs coming, the reserved height is dropped so the notice sits in a compact
			// ladder.
			Ladder.MinHeight = 0;
			return;
		}

		Speak();
		Rungs.ItemsSource = _model.Rungs;
		AppLog.Info(LogArea.UI, $"licence list from {_surface} drew {_model.Rungs.Count} rung(s): " + string.Join(", ", System.Linq.Enumerable.Select(_model.Rungs, r => r.Offer.VariantCode + " at " + r.PriceText)));
	}

	private void Speak()
	{
		var w = _model.Window;
		if (w is null) return;

		// With no expiry this stays empty, and the auto and manual wordings then format with a
		// blank date.
		string end = w.ExpiresUtc?.ToLocalTime().InSentence() ?? "";

		(string HeadLine, string Next, string How) = w.State switch
		{
			"lifetime" => (Strings.LicenceStoreDialog_NeverExpires,
				Strings.LicenceStoreDialog_NothingFurther,
				Strings.LicenceStoreDialog_HowPaymentWorks),
			"auto" => (string.Format(Strings.LicenceStoreDialog_RenewsOn, end),
				Strings.LicenceStoreDialog_NothingToDo,
				Strings.LicenceStoreDialog_MovingUpReplaces),
			"manual" => (string.Format(Strings.LicenceStoreDialog_RunsTo, end),
				Strings.LicenceStoreDialog_RenewingKeeps,
				Strings.LicenceStoreDialog_NeverASecond),
			_ when w.ExpiresUtc is not null => (string.Format(Strings.LicenceStoreDialog_AccessRunsTo, end),
				Strings.LicenceStoreDialog_NoDetailsOnFile,
				Strings.LicenceStoreDialog_StartsANewLicence),
			_ => (Strings.LicenceStoreDialog_WhatEveryLicenceDoes,
				Strings.LicenceStoreDialog_OnePayment,
				Strings.LicenceStoreDialog_HowPaymentWorks),
		};

		IntroLine1.Text = HeadLine;
		IntroLine2.Text = Next;
		FooterText.Text = How;

		// Reserves 73 units per rung, and never less than one row, so three rungs give 219 and an
		// empty list still keeps room for the ladder.
		Ladder.MinHeight = 73 * Math.Max(1, _model.Rungs.Count);

		AppLog.Info(LogArea.UI, $"licence window state {w.State}, {_model.Rungs.Count} row(s), ends {w.ExpiresUtc?.ToString("yyyy-MM-dd") ?? "never"}");
	}

	private void Recentre(object? sender = null, SizeChangedEventArgs? e = null)
	{
		// Until the window has an owner and is shown, there is no composition target to convert
		// with, so nothing moves.
		if (Owner is not { } owner || PresentationSource.FromVisual(this)?.CompositionTarget is not { } target) return;

		// Centres on the owner's content rather than its outer frame, so the title bar and borders
		// do not shift the result.
		double width = owner.Content is FrameworkElement contentForWidth ? contentForWidth.ActualWidth : owner.ActualWidth;
		double height = owner.Content is FrameworkElement contentForHeight ? contentForHeight.ActualHeight : owner.ActualHeight;

		// PointToScreen gives device pixels, and Left/Top are in WPF units, so the point is
		// converted before use.
		var topLeft = target.TransformFromDevice.Transform(owner.PointToScreen(new Point(0, 0)));
		Left = topLeft.X + (width - ActualWidth) / 2;
		Top = topLeft.Y + (height - ActualHeight) / 2;
	}

	private void Code_Click(object sender, RoutedEventArgs e)
	{
		var entry = new CodeDialog { Owner = this };
		entry.ShowDialog();

		// Once the code asks for seats, this window makes way.
		if (entry.WantsSeats) Close();
	}

	private async void Buy_Click(object sender, RoutedEventArgs e)
	{
		if (sender is FrameworkElement { DataContext: LicenceRungViewModel row }) await _model.BuyAsync(row, _surface);
	}

	private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
