/*
 * Runs the DNS benchmark against fake servers whose replies take set times on a fake clock, so
 * medians and timeouts come out exact. One test checks the ranking, the other the verdict on the
 * DNS page.
 */
using System.Net;
using GarteVia.Core.NetworkTests;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Network;

public class DnsBenchmarkTests
{
    [Fact]
    public async Task Resolvers_are_ranked_by_median_and_one_that_never_answers_comes_last()
    {
        var clock = new FakeClock();
        var udp = new FakeUdpExchange(clock, new()
        {
            [IPAddress.Parse("192.168.1.1")] = TimeSpan.FromMilliseconds(30),
            [IPAddress.Parse("1.1.1.1")] = TimeSpan.FromMilliseconds(12),
            [IPAddress.Parse("8.8.8.8")] = TimeSpan.FromMilliseconds(20),
        });
        // The current DNS is added beside the built-in candidates. The fake gives Quad9 no delay,
        // so Quad9 never answers.
        var candidates = DnsBenchmark.Candidates(["192.168.1.1"]);

        var scores = await new DnsBenchmark(udp, clock).RunAsync(candidates, null, default);

        Assert.Equal(["Cloudflare", "Google", "Your current DNS (192.168.1.1)", "Quad9"], scores.Select(s => s.Candidate.Name));
        // Every query to the fastest server takes 12 ms, so its median is 12. Here 30 answers, and
        // 30 timeouts for the silent server, show how many queries each candidate gets.
        Assert.Equal((12.0, 30), (scores[0].MedianMs!.Value, scores[0].Answered));
        Assert.True(scores[2].Candidate.IsCurrent);
        Assert.Equal((null, 30), (scores[3].MedianMs, scores[3].Timeouts));
    }

    [Fact]
    public async Task When_your_current_DNS_never_answers_the_verdict_names_the_fastest()
    {
        var clock = new FakeClock();
        var udp = new FakeUdpExchange(clock, new() { [IPAddress.Parse("1.1.1.1")] = TimeSpan.FromMilliseconds(12) });
        var page = new DnsTestViewModel(new DnsBenchmark(udp, clock), () => ["192.168.1.1"]);

        await page.RunCommand.ExecuteAsync(null);

        Assert.Equal("Fastest here: Cloudflare.", page.Verdict);
    }
}
