using GarteVia.Core;
using GarteVia.Core.Ai;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Presentation;

public class AskAiViewModelTests
{
    /// <summary>Answers as the server does: the text it is given, and the count of questions left.</summary>
    private sealed class AnsweringClient(string answer) : IAiClient
    {
        public AiRequest? Asked { get; private set; }
        public bool IsSetUp => true;
        public string ServerHost => "localhost";
        public Task<AiReply> AskAsync(AiRequest request, CancellationToken cancellationToken)
        {
            Asked = request;
            return Task.FromResult(new AiReply(AiOutcome.Answered, answer, RemainingToday: 0, DailyLimit: 1));
        }
    }

    [Fact]
    public async Task A_question_sent_comes_back_answered_with_the_tweak_it_names_as_a_link_and_no_questions_left()
    {
        var rig = new GuiRig(GuiRig.Tweak("Value", Risk.Safe));
        await rig.Cards.RefreshAsync();
        var client = new AnsweringClient("Try **[[gen.test-value]]**.");
        var page = rig.Shell(s => s with { Ai = client }).Pages.OfType<AskAiViewModel>().Single();

        page.AgreeCommand.Execute(null);
        page.Question = "What should I turn on?";
        await page.SendCommand.ExecuteAsync(null);

        Assert.Equal("What should I turn on?", client.Asked!.Question);
        Assert.NotNull(client.Asked.InstallId);
        var answer = page.Messages.Last();
        Assert.False(answer.IsProblem);
        Assert.Equal([new AiSegment("Try "), new AiSegment("Value", TweakId.Parse("gen.test-value")), new AiSegment(".")], answer.Segments);
        Assert.Equal(0, page.QuestionsLeft);
    }

    [Fact]
    public void A_developer_token_on_Free_leaves_one_question_a_day()
    {
        var rig = new GuiRig();
        rig.Settings.Save(rig.Settings.Load() with { AiDevToken = "dev-token" });
        var page = rig.Shell().Pages.OfType<AskAiViewModel>().Single();

        Assert.Equal(AiAskingAs.Free, page.AskingAs);
        Assert.Equal(1, page.DailyLimit);
    }

    [Fact]
    public void The_pc_summary_names_the_power_plan_the_app_made()
    {
        var system = SystemInfoBuilder.Build(GamingDesktop.Facts with { ActivePowerSchemeName = $"Ultimate Performance ({ProductInfo.Name})" });

        Assert.Contains($"Power plan: Ultimate Performance ({ProductInfo.Name})", AiPcSummary.Build(system, []));
    }
}
