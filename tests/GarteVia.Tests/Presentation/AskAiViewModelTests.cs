using GarteVia.Presentation.Pages;

namespace GarteVia.Tests.Presentation;

public class AskAiViewModelTests
{
    [Fact]
    public void A_developer_token_on_Free_leaves_one_question_a_day()
    {
        var rig = new GuiRig();
        rig.Settings.Save(rig.Settings.Load() with { AiDevToken = "dev-token" });
        var page = rig.Shell().Pages.OfType<AskAiViewModel>().Single();

        Assert.Equal(AiAskingAs.Free, page.AskingAs);
        Assert.Equal(1, page.DailyLimit);
    }
}
