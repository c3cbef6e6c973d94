using GarteVia.App.Controls;
using GarteVia.Core.Crosshair;
using GarteVia.Platform.Input;
using GarteVia.Presentation.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarteVia.App.Services;

public sealed class WpfCrosshairOverlay
	: ICrosshairOverlay
{
	public WpfCrosshairOverlay(
			System.Windows.Window main)
	{
		_main = main;
		_gameInFront = true;
		_shortcuts = [];
		_combos = [];
		_comboDown = [];
	}

	public IReadOnlyList<CrosshairScreen>
			Screens()
			=> [.. System.Windows.Forms.Screen.AllScreens.Select(
					static s => new CrosshairScreen(
							s.DeviceName,
							s.Bounds.X, s.Bounds.Y,
							s.Bounds.Width, s.Bounds.Height,
							s.Primary)),
			];

	public void Show(CrosshairShow show)
	{
		ArgumentNullException.ThrowIfNull(show);
		_show = show;
		var screen = ScreenFor(show.ScreenId);
		if (_window is null)
		{
			_window
					= new CrosshairWindow(show.Scale);
			_window.Open(screen.Bounds,
					show.OffsetX, show.OffsetY);
			// Re-asserts topmost every second, since other full-screen windows can push a topmost
			// window underneath.
			_onTop = new(TimeSpan.FromSeconds(1),
					System.Windows.Threading.DispatcherPriority.Background,
					(_, _) => _window?.KeepOnTop(),
					_main.Dispatcher);
			_onTop.Start();
			SystemEvents.DisplaySettingsChanged
					+= OnDisplaySettingsChanged;
		}
		else
		{
			_window.Resize(show.Scale);
			_window.MoveTo(screen.Bounds,
					show.OffsetX, show.OffsetY);
		}
		_window.LeaveOutOfRecordings(
				show.HideFromRecordings);

		// Resetting the deadline forces a fresh foreground check in the Update call below instead
		// of waiting up to GameCheckMs.
		_nextGameCheck = 0;
		// The fast poll is needed only to follow aim buttons or the foreground game; otherwise one
		// Update call settles the design.
		if (show.Aim is not null || show.OnlyOverGames)
		{
			_watch ??= new(TimeSpan.FromMilliseconds(10),
					System.Windows.Threading.DispatcherPriority.Render,
					(_, _) => Update(),
					_main.Dispatcher);
			_watch.Start();
		}
		else
		{
			_watch?.Stop();
		}
		Update();
	}

	private void Update()
	{
		if (_window is null || _show is null)
			return;
		if (!_show.OnlyOverGames)
		{
			_gameInFront = true;
		}
		else if (Environment.TickCount64 >= _nextGameCheck)
		{
			// The foreground-game lookup is throttled to once every 250 ms while the 10 ms timer
			// keeps aim switching responsive.
			_nextGameCheck
					= Environment.TickCount64 + GameCheckMs;
			_gameInFront = OverlayWindow.Front(
							Environment.ProcessId) is { } front
					&& CrosshairGames.IsGame(front);
		}
		var aim = _show.Aim;
		var design
				= aim is not null
						&& ((aim.Buttons.HasFlag(
										CrosshairAimButtons.Mouse)
								&& OverlayWindow.IsRightButtonDown())
						|| (aim.Buttons.HasFlag(CrosshairAimButtons.Controller)
								&& Controllers.IsLeftTriggerHeld()))
				? _show.Aim.Design : _show.Design;
		if (design is not null
				&& !ReferenceEquals(_window.Canvas.Design, design))
		{
			_window.Canvas.Design = design;
		}
		// The window stays open and is hidden through opacity, so it is never recreated or
		// re-placed when a game loses focus.
		_window.Canvas.Opacity = _gameInFront && design is not null ? 1 : 0;
	}

	public void Hide()
	{
		if (_window is not null)
		{
			SystemEvents.DisplaySettingsChanged
					-= OnDisplaySettingsChanged;
		}
		_watch?.Stop();
		_onTop?.Stop();
		_onTop = null;
		_window?.Close();
		_window = null;
		_show = null;
	}

	/// <summary>
	/// Falls back to the primary screen when the saved device name no longer exists, and then to
	/// the first screen.
	/// </summary>
	private static System.Windows.Forms.Screen ScreenFor(string id)
			=> System.Windows.Forms.Screen.AllScreens
					.FirstOrDefault(s => s.DeviceName == id)
					?? System.Windows.Forms.Screen.PrimaryScreen
					?? System.Windows.Forms.Screen.AllScreens[0];

	/// <summary>
	/// Display changes are handled later on the UI thread. Passing always forces a re-place even
	/// when the bounds match, because DPI or layout can change while the rectangle stays the same.
	/// </summary>
	private void OnDisplaySettingsChanged(object? sender, EventArgs e)
			=> _main.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
					(Action)(() =>
					{
						if (_window is { } w && _show is { } s)
							w.MoveTo(
									ScreenFor(s.ScreenId).Bounds,
									s.OffsetX, s.OffsetY, true);
					}));

	public bool RegisterKey(
			string keys, Action pressed)
	{
		// Only one toggle hotkey exists at a time; any earlier binding is released first, and a
		// parse or register failure leaves none.
		UnregisterKey();
		if (CrosshairHotkey.Parse(keys) is not { } h)
			return false;
		var handle
				= new System.Windows.Interop.WindowInteropHelper(_main)
						.EnsureHandle();
		if (!GlobalHotkey.Register(
				handle, HotkeyId,
				h.Modifiers | GlobalHotkey.NoRepeat,
				h.Key))
			return false;
		_pressed = pressed;
		_keyOn = true;
		Listen(handle);
		return true;
	}

	public void UnregisterKey()
	{
		if (_keyOn && _keySource is not null)
			GlobalHotkey.Unregister(
					_keySource.Handle, HotkeyId);
		_keyOn = false;
		_pressed = null;
		StopListeningIfIdle();
	}

	private static readonly (uint Key, int Dx, int Dy)[]
			Arrows = [
					(0x25, -1, 0), // LEFT
					(0x26, 0, -1), // UP
					(0x27, 1, 0), // RIGHT
					(0x28, 0, 1), // DOWN
			];

	public bool RegisterNudgeKeys(Action<int, int> moved)
	{
		UnregisterNudgeKeys();
		var handle
				= new System.Windows.Interop.WindowInteropHelper(_main)
						.EnsureHandle();
		for (var i = 0; i < Arrows.Length; i++)
		{
			if (!GlobalHotkey.Register(
					handle, NudgeId + i,
					NudgeModifiers,
					Arrows[i].Key))
			{
				// Rolls back arrows registered earlier in this call, so nudging is bound to all
				// four keys or none.
				for (var j = 0; j < i; j++)
				{
					GlobalHotkey.Unregister(
							handle, NudgeId + j);
				}
				StopListeningIfIdle();
				return false;
			}
		}
		_nudged = moved;
		Listen(handle);
		return true;
	}

	public void UnregisterNudgeKeys()
	{
		if (_nudged is not null && _keySource is not null)
		{
			for (var i = 0; i < Arrows.Length; i++)
			{
				GlobalHotkey.Unregister(
						_keySource.Handle, NudgeId + i);
			}
		}
		_nudged = null;
		StopListeningIfIdle();
	}

	/// <summary>
	/// Build 19041 is the first that can hide a window from capture.
	/// </summary>
	public bool CanLeaveOutOfRecordings
			=> Environment.OSVersion.Version.Build >= 19041;

	public bool RegisterShortcutKey(
			int slot, string keys, Action pressed)
	{
		ArgumentNullException.ThrowIfNull(pressed);
		// Slots map to ids ShortcutId to ShortcutId + 10. This range must not overlap the nudge
		// ids NudgeId to NudgeId + 3.
		if (slot is < 0 or >= ShortcutLimit
				|| CrosshairHotkey.Parse(keys)
						is not { } h)
		{
			return false;
		}
		var handle
				= new System.Windows.Interop.WindowInteropHelper(_main)
				.EnsureHandle();
		// Re-registering a slot frees its old binding first, because the same id cannot be
		// registered twice on one window.
		if (_shortcuts.ContainsKey(slot))
		{
			GlobalHotkey.Unregister(
					handle, ShortcutId + slot);
			_shortcuts.Remove(slot);
		}
		if (!GlobalHotkey.Register(
				handle,
				ShortcutId + slot,
				h.Modifiers | GlobalHotkey.NoRepeat,
				h.Key))
		{
			StopListeningIfIdle();
			return false;
		}
		_shortcuts[slot] = pressed;
		Listen(handle);
		return true;
	}

	public void UnregisterShortcutKeys()
	{
		if (_keySource is not null)
		{
			foreach (var slot in _shortcuts.Keys)
			{
				GlobalHotkey.Unregister(
						_keySource.Handle,
						ShortcutId + slot);
			}
		}
		_shortcuts.Clear();
		StopListeningIfIdle();
	}

	private static readonly TimeSpan PadEvery =
			TimeSpan.FromMilliseconds(30);

	public void WatchPad(
			IReadOnlyList<CrosshairPadCombo> combos)
	{
		ArgumentNullException.ThrowIfNull(combos);
		_combos = combos;
		_comboDown = new bool[combos.Count];
		if (combos.Count == 0)
		{
			_padWatch?.Stop();
			return;
		}
		var now = Controllers.Buttons();
		for (var i = 0; i < combos.Count; i++)
		{
			// Seeds the held state from the buttons down right now, so a combo already held when
			// watching starts does not fire until it is released and pressed again.
			_comboDown[i] = CrosshairPad.Held(
					combos[i].Buttons, now);
		}
		_padWatch ??= new(PadEvery,
				System.Windows.Threading.DispatcherPriority.Input,
				(_, _) => ReadPad(),
				_main.Dispatcher);
		_padWatch.Start();
	}

	private void ReadPad()
	{
		var combos = _combos;
		var now = Controllers.Buttons();
		// Both bounds are checked because a combo callback can call WatchPad and swap _combos and
		// _comboDown mid-loop; stopping at the shorter length keeps the index inside both.
		for (var i = 0; i < combos.Count && i < _comboDown.Length; i++)
		{
			var down = CrosshairPad.Held(
					combos[i].Buttons, now);
			// Fires only on the transition from released to held, so holding a combo down across
			// many 30 ms ticks triggers it once.
			if (down && !_comboDown[i])
			{
				_comboDown[i] = true;
				combos[i].Pressed();
				// If the callback replaced the combo list, the rest of this loop would read stale
				// state against the new array, so the pass ends here and the next tick starts
				// fresh.
				if (!ReferenceEquals(combos, _combos))
					return;
			}
			else
			{
				_comboDown[i] = down;
			}
		}
	}

	public void CapturePad(
			Action<PadButtons> picked)
	{
		ArgumentNullException.ThrowIfNull(picked);
		CancelPadCapture();
		_padPicked = picked;
		_padHeld = 0;
		_padGiveUp = Environment.TickCount64
				+ PadCaptureGiveUpMs;
		_padCapture ??= new(PadEvery,
				System.Windows.Threading.DispatcherPriority.Input,
				(_, _) => ReadPadCapture(),
				_main.Dispatcher);
		_padCapture.Start();
	}

	public void CancelPadCapture()
	{
		_padCapture?.Stop();
		_padPicked = null;
		_padHeld = 0;
	}

	private void ReadPadCapture()
	{
		var now = Controllers.Buttons();
		_padHeld |= now;
		// Once any button has been seen, capture ends when every button is released, and the
		// result is the union of all buttons held meanwhile. With nothing pressed it gives up
		// after PadCaptureGiveUpMs and reports zero.
		var done = _padHeld != 0
				? now == 0
				: Environment.TickCount64 >= _padGiveUp;
		if (done)
		{
			var picked = _padPicked;
			if (picked is not null)
			{
				// The held set is copied before CancelPadCapture resets it to zero, and the
				// callback runs last so it may start a new capture.
				var held = _padHeld;
				CancelPadCapture();
				picked(held);
			}
		}
	}

	/// <summary>
	/// All hotkeys share one message hook on the main window; it is added once and removed only
	/// when no kind of key is registered.
	/// </summary>
	private void Listen(nint handle)
	{
		if (_keySource is not null)
			return;
		_keySource
				= System.Windows.Interop.HwndSource.FromHwnd(handle);
		_keySource?.AddHook(Hook);
	}

	private void StopListeningIfIdle()
	{
		if (_keyOn || _nudged is not null || _shortcuts.Count != 0
				|| _keySource is null)
		{
			return;
		}
		_keySource.RemoveHook(Hook);
		_keySource = null;
	}

	private nint Hook(
			nint hwnd,
			int msg,
			nint wParam,
			nint lParam,
			ref bool handled)
	{
		// Non-hotkey messages pass through unhandled so the main window keeps processing them.
		if (msg != WmHotkey)
			return 0;
		if (wParam == HotkeyId)
		{
			handled = true;
			_pressed?.Invoke();
		}
		else if (wParam >= NudgeId
				&& wParam < NudgeId + Arrows.Length)
		{
			if (_nudged is { } moved)
			{
				handled = true;
				var (_, dx, dy) =
						Arrows[(int)(wParam - NudgeId)];
				moved(dx, dy);
			}
		}
		else if (wParam >= ShortcutId
				&& wParam < ShortcutId + ShortcutLimit
				&& _shortcuts.TryGetValue(
						(int)(wParam - ShortcutId),
						out var pressed))
		{
			handled = true;
			pressed();
		}
		return 0;
	}

	private sealed class CrosshairWindow
			: System.Windows.Window
	{
		private int _scale;
		private System.Drawing.Rectangle _bounds;
		private int _offsetX;
		private int _offsetY;
		private bool? _leftOut;

		public CrosshairWindow(int scale)
		{
			// Zoom is limited to 1 to 3. Resize clamps the same way, so the stored scale and the
			// canvas zoom always agree.
			_scale = Math.Clamp(scale, 1, 3);
			WindowStyle
					= System.Windows.WindowStyle.None;
			AllowsTransparency = true;
			Background = System.Windows.Media.Brushes.Transparent;
			Topmost = true;
			ShowInTaskbar = false;
			ShowActivated = false;
			ResizeMode
					= System.Windows.ResizeMode.NoResize;
			Focusable = false;
			IsHitTestVisible = false;
			WindowStartupLocation
					= System.Windows.WindowStartupLocation.Manual;
			Title = "Combo Crosshair";
			Canvas = new()
			{
				DevicePixels = true,
				Zoom = _scale,
			};
			Content = Canvas;
			SourceInitialized += (_, _) =>
					OverlayWindow.MakeClickThrough(Handle);
			// Re-placed after a DPI change, once layout has run, so the native pixel rectangle is
			// applied again.
			DpiChanged += (_, _)
					=> Dispatcher.BeginInvoke((Action)Place,
					System.Windows.Threading.DispatcherPriority.Loaded);
		}

		public CrosshairCanvas Canvas { get; }

		private nint Handle
				=> new System.Windows.Interop.WindowInteropHelper(this).Handle;

		public void Open(
				System.Drawing.Rectangle bounds,
				int offsetX,
				int offsetY)
		{
			_bounds = bounds;
			_offsetX = offsetX;
			_offsetY = offsetY;
			// Shown off-screen at 1×1 first so the window gets a handle, and click-through is
			// applied before Place sets the real size and position.
			Left = -32000;
			Top = -32000;
			Width = 1;
			Height = 1;
			Show();
			Place();
		}

		public void Resize(int scale)
		{
			scale = Math.Clamp(scale, 1, 3);
			if (scale == _scale)
				return;
			_scale = scale;
			Canvas.Zoom = scale;
			Place();
		}

		public void MoveTo(
				System.Drawing.Rectangle bounds,
				int offsetX,
				int offsetY,
				bool always = false)
		{
			if (!always
					&& bounds == _bounds
					&& offsetX == _offsetX
					&& offsetY == _offsetY)
			{
				return;
			}
			_bounds = bounds;
			_offsetX = offsetX;
			_offsetY = offsetY;
			Place();
		}

		/// <summary>
		/// The nullable flag makes the first call always apply, then skips repeat calls with the
		/// same value.
		/// </summary>
		public void LeaveOutOfRecordings(bool leaveOut)
		{
			if (_leftOut == leaveOut)
				return;
			_leftOut = leaveOut;
			OverlayWindow.LeaveOutOfRecordings(Handle, leaveOut);
		}

		public void KeepOnTop()
			=> OverlayWindow.KeepOnTop(Handle);

		private void Place()
		{
			// Centre of the monitor plus offset. For example, a 1920×1080 screen at 0,0 with
			// offset 10,-5 gives a centre of 970,535, and the window is laid out Half pixels
			// around it.
			var centerX = _bounds.X
					+ _bounds.Width / 2 + _offsetX;
			var centerY = _bounds.Y
					+ _bounds.Height / 2 + _offsetY;
			OverlayWindow.Place(
					Handle,
					centerX - Half,
					centerY - Half,
					Half * 2, Half * 2);
		}

		private int Half
				=> CrosshairGeometry.WindowSide(_scale) / 2;
	}

	private System.Windows.Window _main;
	private const int HotkeyId = 0x4340;
	private const int NudgeId = 0x4341;
	private const int ShortcutId = 0x4348;
	private const int ShortcutLimit = 11;
	/// <summary>
	/// Alt + Shift as hotkey modifier bits.
	/// </summary>
	private const uint NudgeModifiers = 5; // Alt + Shift
	private const int WmHotkey = 0x0312;
	private const long GameCheckMs = 250;
	private const long PadCaptureGiveUpMs = 10_000;
	private CrosshairWindow? _window;
	private System.Windows.Threading.DispatcherTimer? _onTop;
	private System.Windows.Threading.DispatcherTimer? _watch;
	private System.Windows.Interop.HwndSource? _keySource;
	private Action? _pressed;
	private Action<int, int>? _nudged;
	private bool _keyOn;
	private CrosshairShow? _show;
	private bool _gameInFront;
	private long _nextGameCheck;
	private readonly Dictionary<int, Action> _shortcuts;
	private IReadOnlyList<CrosshairPadCombo> _combos;
	private bool[] _comboDown;
	private System.Windows.Threading.DispatcherTimer? _padWatch;
	private System.Windows.Threading.DispatcherTimer? _padCapture;
	private Action<PadButtons>? _padPicked;
	private PadButtons _padHeld;
	private long _padGiveUp;
}
