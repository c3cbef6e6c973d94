using System.Collections.ObjectModel;
using System.Globalization;
using GarteVia.Core;
using GarteVia.Core.Ai;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// "Ask Combo AI": plain-English questions about performance and what to turn on. The PC
/// summary is shown to the person before anything leaves the machine. Asks through
/// <see cref="IAiClient"/>; how often is counted against the limits in <see cref="AiLimits"/>.
/// </summary>
public sealed partial class AskAiViewModel : PageViewModel
{
    /// <summary>
    /// The version of the consent text. A saved consent older than this is asked for again.
    /// </summary>
    public const int ConsentVersion = 2;

    private readonly List<AiTurn> _history = [];
    private readonly TweakCardStore _cards;
    private readonly ISystemSnapshot _system;
    private readonly IAiClient _client;
    private readonly SettingsStore _settings;
    private readonly ILicenceService _licence;
    private readonly TimeProvider _time;
    private bool _sendPcSummary;

    /// <summary>The messages the chat shows: the exchanges so far.</summary>
    public ObservableCollection<AiChatMessage> Messages { get; } = [];

    public AskAiViewModel(TweakCardStore cards, ISystemSnapshot system, IAiClient client,
        SettingsStore settings, ILicenceService licence, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(settings);
        _cards = cards;
        _system = system;
        _client = client;
        _settings = settings;
        _licence = licence;
        _time = time ?? TimeProvider.System;

        // The plan can change while the page is open: the ask buttons and the questions left follow it.
        cards.PlanChanged += (_, _) => RaisePlanChanged();
        AppSettings saved = settings.Load();
        // Consent saved under an older version of the text counts as none, so the person is asked
        // again.
        HasConsent = saved.AiConsentVersion >= ConsentVersion;
        _sendPcSummary = saved.AiSendPcSummary;
        Examples = [.. AiExamples.Examples.Select(e => new AiExampleView(Loc.T(e.Question), Parse(e.Answer)))];
        PcSummaryText = BuildSummary();
    }

    public override string Key => "ask-ai";
    public override string Title => Loc.T("Ask Combo AI");
    public override string Icon => "bot";

    public override string Subtitle => Loc.T(
        "Questions about your PC's performance, answered with Combo's Tweaks' own tweaks.");
    /// <summary>Why asking can't happen in this build yet, or null when it can.</summary>
    public string? SetUpNote => _client is null
        ? Loc.T("Ask Combo AI isn't available in this build.")
        : _client.IsSetUp ? null : Loc.T(
            "Ask Combo AI isn't set up in this build yet: there's no AI server address, so nothing " +
            "can be sent (docs/AI-SERVER.md).");

    /// <summary>The questions worked through, with the buttons as they appear.</summary>
    public IReadOnlyList<AiExampleView> Examples { get; }

    /// <summary>
    /// Questions beginners ask, in the app's language, for the chips over the ask box.
    /// </summary>
    public IReadOnlyList<string> SuggestedQuestions =>
        [.. AiExamples.SuggestedQuestions.Select(q => Loc.T(q))];

    public string Note =>
        (Loc.Language == AppLanguages.English ? string.Empty : Loc.T("Combo AI answers in English.") + " ") +
        Loc.T("AI can be wrong: check a tweak's details before you turn it on, and keep a " +
            "restore point. Combo AI never changes anything itself; tweaks change only when " +
            "you turn them on.");

    /// <summary>Where the answers come from (the model is not chosen in the app).</summary>
    public string ModelLine => Loc.T(
        "Built with Llama: answers come from open models on Cloudflare Workers AI, such as " +
        "Meta's Llama and Google's Gemma.");

    /// <summary>The person's tier from the licence. Free when there is no licence service.</summary>
    public TweakTier Plan => _licence?.Tier ?? TweakTier.Free;

    /// <summary>
    /// Who the server counts this question against right now: a developer test token when one
    /// applies, otherwise the licence key, otherwise the free plan.
    /// </summary>
    public AiAskingAs AskingAs =>
        DevToken() is not null ? AiAskingAs.TestToken
            : _licence?.KeyForServer() is not null ? AiAskingAs.Licence
            : AiAskingAs.Free;

    /// <summary>How many questions today allows, the server's last answer if it has spoken.</summary>
    public int DailyLimit
    {
        get
        {
            AiQuota? asked = TodaysQuota();
            // Until the server has answered today, the limit comes from the plan: a licence uses
            // the tier's daily count, a test token 30, and the free plan 1.
            return asked is not null ? asked.Limit
                : AskingAs switch
                {
                    AiAskingAs.Licence => AiLimits.QuestionsPerDay(Plan),
                    AiAskingAs.TestToken => 30,
                    _ => 1,
                };
        }
    }

    /// <summary>Questions left today. Never more than today allows.</summary>
    public int QuestionsLeft => Math.Min(TodaysQuota()?.Left ?? DailyLimit, DailyLimit);

    public string QuotaText => Loc.T($"Questions left today: {QuestionsLeft} of {DailyLimit}");
    public bool ShowGetMore => Plan < TweakTier.Premium;
    public string GetMoreText => Loc.T($"Get more questions with Premium ({AiLimits.PerDayText(6)})");

    [RelayCommand]
    private void GetMore() => _cards.RequestUpgrade(TweakTier.Premium);

    /// <summary>
    /// Whether the person has agreed. What is sent is a summary of their PC, so this is asked
    /// once, in the plain: nothing leaves the machine until then.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowConsent), nameof(ShowChat)), NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(AskSuggestedCommand))]
    public partial bool HasConsent { get; private set; }

    public bool ShowConsent => !HasConsent;
    public bool ShowChat => HasConsent;

    /// <summary>
    /// Whether the page sends a short summary of the PC with the question, so the answer fits
    /// the machine. Saved with the settings.
    /// </summary>
    public bool SendPcSummary
    {
        get => _sendPcSummary;
        set
        {
            // The settings are saved only on a real change, so setting the same value again writes
            // nothing.
            if (SetProperty(ref _sendPcSummary, value))
            {
                // Load then save with one field changed, so the other saved settings are kept.
                _settings.Save(_settings.Load() with { AiSendPcSummary = value });
                OnPropertyChanged(nameof(SummaryLine));
            }
        }
    }

    [ObservableProperty]
    public partial string PcSummaryText { get; private set; }

    public string SummaryLine => SendPcSummary
        ? Loc.T("A short summary of this PC, exactly as shown below, so the answer fits your hardware. You can turn it off.")
        : Loc.T("No PC summary: you turned it off. The answer can't take your hardware into account.");

    /// <summary>
    /// What identifies this person to the server (English, like the rest of this summary).
    /// A key means the server sees which key asked and knows nothing about a person beyond it.
    /// </summary>
    public string KeyLine => AskingAs switch
    {
        AiAskingAs.Licence =>
            Loc.T($"Your licence key, so the server can check your plan ({Loc.T(TweakTiers.Display(Plan))}: {AiLimits.PerDayText(AiLimits.QuestionsPerDay(Plan))}). It holds a licence number, not your email."),
        AiAskingAs.TestToken =>
            Loc.T("Your Combo AI test token (Settings › Developer), instead of a licence key: this is a developer build."),
        _ =>
            Loc.T("A random install ID this app made (nothing about you or this PC), so the server can count today's free question. Free questions are also counted per internet connection, by a salted hash of its IP address: the address itself isn't stored."),
    };

    public string ServerLine => _client is { IsSetUp: true } c
        ? Loc.T($"Sent to {c.ServerHost}, Combo's Tweaks' own server. It answers with Cloudflare Workers AI and doesn't keep or log your questions.")
        : Loc.T("Sent to Combo's Tweaks' own AI server, once it's set up. It answers with Cloudflare Workers AI and doesn't keep or log your questions.");

    public string NothingElseLine => Loc.T(
        "Nothing else: no user or PC name, files, folders, network addresses or serial numbers. Only when you press Send.");

    [RelayCommand]
    private void Agree()
    {
        // The summary choice is saved along with the consent, so a choice made on the consent
        // screen sticks.
        _settings.Save(_settings.Load() with { AiConsentVersion = ConsentVersion, AiSendPcSummary = SendPcSummary });
        HasConsent = true;
    }

    [RelayCommand]
    private void NotNow() => RequestNavigate("dashboard");

    [RelayCommand]
    private void ReviewWhatIsSent()
    {
        PcSummaryText = BuildSummary();
        // Clearing consent in memory only shows the consent screen again with a fresh summary; the
        // saved consent is left as it was.
        HasConsent = false;
    }

    /// <summary>
    /// The PC summary: this system, the tweaks Combo has applied, the ones that can't apply
    /// here, and the ones that were already on.
    /// </summary>
    private string BuildSummary()
    {
        SystemInfo system = _system.Current;
        // "Combo has applied" is what CAN be rolled back: the card decides, the wording does not.
        return AiPcSummary.Build(system,
            _cards.Cards.Where(c => c.HasUndo).Select(c => c.Id.Value),
            _cards.Cards.Where(c => !c.HasUndo && (!c.Tweak.IsApplicable(system).IsApplicable || !c.IsSupported))
                .Select(c => c.Id.Value),
            AlreadyOn());
    }

    /// <summary>What Combo found switched on, kept in the settings when it changes.</summary>
    private IReadOnlyList<string> AlreadyOn()
    {
        IReadOnlyList<string> saved = _settings.Load().AiKnownOn;
        IReadOnlyList<string> onNow = KnownOn(
            _cards.Cards.Select(c => (c.Id.Value, c.StatusKind)), saved);
        // Saved only when the list changes, so showing the page doesn't write the settings each
        // time.
        if (!saved.SequenceEqual(onNow))
        {
            _settings.Save(_settings.Load() with { AiKnownOn = onNow });
        }
        return onNow;
    }

    // A tweak counts as already on when it is detected on, or when it was known on before
    // and its status still reads as on. Sorted, without duplicates.
    public static IReadOnlyList<string> KnownOn(
        IEnumerable<(string Id, TweakStatusKind Kind)> cards, IReadOnlyList<string> saved)
    {
        // Ordinal comparison throughout so ids are matched and sorted the same way on every
        // culture. Example: with saved ["b"], cards (a, AlreadySetByWindows), (b, Applied), (c,
        // Applied) give ["a", "b"]; c is left out because it was never known on.
        HashSet<string> wasOn = saved.ToHashSet(StringComparer.Ordinal);
        return [.. cards
            .Where(c => c.Kind == TweakStatusKind.AlreadySetByWindows
                || (c.Kind == TweakStatusKind.Applied && wasOn.Contains(c.Id)))
            .Select(c => c.Id).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];
    }

    /// <summary>Back on the page: the summary is re-read from the current system snapshot.</summary>
    public override Task OnShownAsync()
    {
        PcSummaryText = BuildSummary();
        // The plan may have changed while the page was hidden, so everything that depends on it is
        // refreshed here.
        RaisePlanChanged();
        return Task.CompletedTask;
    }

    // ----- the chat -----------------------------------------------------------------------

    public bool HasMessages => Messages.Count > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CharactersText), nameof(IsTooLong)), NotifyCanExecuteChangedFor(nameof(SendCommand))]
    public partial string Question { get; set; } = string.Empty;

    public string CharactersText => $"{Question.Length} / {AiLimits.MaxQuestionChars}";
    public bool IsTooLong => Question.Length > AiLimits.MaxQuestionChars;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(AskSuggestedCommand))]
    public partial bool IsAsking { get; private set; }

    private bool CanAsk() => !IsAsking && HasConsent;

    private bool CanSend() => CanAsk() && Question.Trim().Length > 0 && !IsTooLong;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        string text = Question.Trim();
        // Cleared before the await, so the box is empty while waiting and a second press can't
        // send the same text again.
        Question = string.Empty;
        await AskAsync(text);
    }

    /// <summary>
    /// A chip is shown in the app's language; the server is sent the English question it was
    /// drawn from, or the text itself when it is not one of them.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAsk))]
    private Task AskSuggestedAsync(string? question) => question is { Length: > 0 } q
        ? AskAsync(AiExamples.SuggestedQuestions.FirstOrDefault(english => Loc.T(english) == q) ?? q, q)
        : Task.CompletedTask;

    /// <summary>
    /// Sends a question and adds the answer to the chat; failures are added too, so the
    /// person sees what went wrong.
    /// </summary>
    /// <remarks>
    /// <paramref name="shown"/> is the text the chat shows when it differs from the one sent
    /// (a chip is shown in the app's language).
    /// </remarks>
    private async Task AskAsync(string question, string? shown = null)
    {
        // Checked again here because a chip calls this directly, and a chip's text is not held to
        // the length limit by the Send button's rule.
        if (!CanAsk() || question.Length > AiLimits.MaxQuestionChars)
        {
            return;
        }

        var turn = new AiChatMessage(fromUser: true, [new(shown ?? question)], isProblem: false);
        Messages.Add(turn);
        OnPropertyChanged(nameof(HasMessages));

        // The question is still added to the chat first, so the person sees what they asked next
        // to the reason it wasn't sent.
        if (_client is null || !_client.IsSetUp)
        {
            Problem(AiReply.FriendlyText(AiOutcome.NotSetUp));
            return;
        }

        IsAsking = true;
        try
        {
            // Rebuilt before every send, so the summary that goes out and the one on screen are
            // the same text.
            PcSummaryText = BuildSummary();   // what is sent is the current system, not the last screen load
            AiAskingAs askingAs = AskingAs;
            // Each id goes only with its own kind of asker: a licence key, a test token or an
            // install id, never two at once. The summary is left out entirely when the person
            // turned it off.
            var request = new AiRequest(question, SendPcSummary ? PcSummaryText : null,
                [.. _history],                 // its own copy: more questions may arrive before this answer does
                ProductInfo.Version,
                askingAs == AiAskingAs.Licence ? _licence?.KeyForServer() : null,
                askingAs == AiAskingAs.TestToken ? DevToken() : null,
                askingAs == AiAskingAs.Free ? InstallId() : null);
            AiReply reply;
            try
            {
                // No cancellation token: once sent, the page waits for the reply even if the
                // person navigates away.
                reply = await _client.AskAsync(request, CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                // a client that fails still ends in a message in the chat
                reply = AiReply.Failure(AiOutcome.ServerError);
            }

            if (reply.IsAnswer)
            {
                Messages.Add(new AiChatMessage(fromUser: false, Parse(reply.Text), isProblem: false));
                // The last two exchanges go with the next question.
                _history.Add(new AiTurn(true, question));
                _history.Add(new AiTurn(false, reply.Text));
                // Four turns is two exchanges of question and answer. Failures never enter the
                // history, so a failed question is not sent again as context.
                if (_history.Count > 4)
                {
                    _history.RemoveRange(0, _history.Count - 4);
                }
            }
            else
            {
                Problem(reply.Text);
            }
            RememberQuota(askingAs, reply);
        }
        finally
        {
            // In finally so the ask buttons come back even if something throws outside the caught
            // exception types.
            IsAsking = false;
        }
    }

    private void Problem(string text)
    {
        Messages.Add(new AiChatMessage(fromUser: false, [new AiSegment(text)], isProblem: true));
        OnPropertyChanged(nameof(HasMessages));
    }

    [RelayCommand]
    private void ClearChat()
    {
        Messages.Clear();
        _history.Clear();
        OnPropertyChanged(nameof(HasMessages));
    }

    [RelayCommand]
    private void OpenTweak(TweakId? id)
    {
        if (id is { } tweak)
        {
            RequestNavigate("tweak:" + tweak.Value);
        }
    }

    // ----- questions left ----------------------------------------------------------------

    private string Today => _time.GetUtcNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Who was asking, as kept with the remembered count.</summary>
    private static string Name(AiAskingAs askingAs) => askingAs switch
    {
        AiAskingAs.Licence => "licence",
        AiAskingAs.TestToken => "token",
        _ => "free",
    };

    /// <summary>
    /// The server's last count, when it is for today and for whoever is asking now. Nothing
    /// yet today: the plan decides.
    /// </summary>
    private AiQuota? TodaysQuota()
    {
        AiQuota? asked = _settings.Load().AiQuota;
        // A count from another day, or from a different kind of asker (licence, token or free), is
        // ignored, so a new day or a plan change starts from the plan's own limit.
        return asked is not null && asked.Day == Today && asked.AskedAs == Name(AskingAs) ? asked : null;
    }

    /// <summary>
    /// The server's count is the one that is in force, remembered so closing the app is not the
    /// way to get another question. A reply without a count keeps nothing. What today allows
    /// goes with the count.
    /// </summary>
    private void RememberQuota(AiAskingAs askingAs, AiReply reply)
    {
        // The limit the server reports wins; without one, the limit the page already shows is kept
        // with the count.
        int limit = reply.DailyLimit ?? DailyLimit;
        // The daily-limit and quick-succession outcomes always store zero left, whatever count the
        // reply carries, so the page shows no questions left until the day changes.
        int? left = reply.Outcome is AiOutcome.DailyLimit or AiOutcome.Busy ? 0 : reply.RemainingToday;
        // A count is kept only when the reply had one and the person is still asking as the same
        // kind of asker; if the plan or token changed during the wait, the count belongs to
        // someone else and is dropped.
        if (left is { } count && askingAs == AskingAs)
        {
            _settings.Save(_settings.Load() with
            {
                AiQuota = new AiQuota(Today, Name(askingAs), Math.Clamp(count, 0, limit), limit),
            });
        }
        RaiseQuotaChanged();
    }

    /// <summary>
    /// An install id this app made, for the free plan's count on the server: random, private to
    /// this install, and for nothing else. Kept in the settings.
    /// </summary>
    private string InstallId()
    {
        AppSettings settings = _settings.Load();
        // A saved id is reused only when it is 32 characters, the length of a Guid in "N" format;
        // any other value is replaced with a new one and saved.
        if (settings.AiInstallId is { Length: 32 } saved)
        {
            return saved;
        }
        // A new random Guid with no dashes is 32 hex characters, matching the check above.
        string fresh = Guid.NewGuid().ToString("N");
        _settings.Save(settings with { AiInstallId = fresh });
        return fresh;
    }

    /// <summary>
    /// The developer test token from the settings, used only in the licence state checked
    /// below, so a paid licence is never counted against it. Empty counts as none.
    /// </summary>
    private string? DevToken()
    {
        // The token counts only while the licence is in trial, so a paid licence is always counted
        // by its key.
        bool trial = _licence is { State.Status: LicenceStatus.Trial };
        if (trial && _settings.Load().AiDevToken is { Length: > 0 } token)
        {
            return token;
        }
        return null;
    }

    private IReadOnlyList<AiSegment> Parse(string answer) =>
        AiAnswerText.Parse(answer, id => _cards.Find(id)?.Name);

    private void RaiseQuotaChanged()
    {
        OnPropertyChanged(nameof(DailyLimit));
        OnPropertyChanged(nameof(QuestionsLeft));
        OnPropertyChanged(nameof(QuotaText));
    }

    /// <summary>The plan changed: everything that reads it, including the questions left.</summary>
    private void RaisePlanChanged()
    {
        OnPropertyChanged(nameof(Plan));
        OnPropertyChanged(nameof(AskingAs));
        OnPropertyChanged(nameof(KeyLine));
        OnPropertyChanged(nameof(ShowGetMore));
        RaiseQuotaChanged();
        // The send commands' CanExecute doesn't read the plan, but they are refreshed here along
        // with everything else that follows a plan change.
        SendCommand.NotifyCanExecuteChanged();
        AskSuggestedCommand.NotifyCanExecuteChanged();
    }
}
