using GarteVia.Core.Cli;

namespace GarteVia.Tests.Cli;

public class CliParserTests
{
    [Theory]
    [InlineData(new[] { "--help" }, CliAction.Help, null)]
    [InlineData(new[] { "--dry-run", "--apply", "x" }, CliAction.Apply, null)]
    [InlineData(new[] { "--apply", "x", "--dry-run" }, CliAction.Apply, null)]
    [InlineData(new[] { "--bogus" }, CliAction.Help, "Unknown option '--bogus'. Run --help for usage.")]
    [InlineData(new[] { "--scan", "--report" }, CliAction.Help, "Only one action per run is allowed.")]
    [InlineData(new[] { "--dry-run", "--scan" }, CliAction.Help, "Only one action per run is allowed.")]
    public void Parses_one_action_and_refuses_the_rest(string[] args, CliAction action, string? error)
    {
        var parsed = CliParser.Parse(args);

        Assert.Equal(action, parsed.Action);
        Assert.Equal(error, parsed.Error);
    }

    [Fact]
    public void No_arguments_starts_the_gui()
    {
        Assert.True(CliParser.Parse([]).IsGui);
    }
}
