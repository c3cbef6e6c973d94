/*
 * Checks the game-file helpers on bytes in memory. An INI settings file is parsed, changed through
 * the change a game's choices produce, and written back. Its text encoding survives the round
 * trip, and library folder paths are read from libraryfolders.vdf text.
 */
using System.Text;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Games;

namespace GarteVia.Tests.Games;

public class GameFilesTests
{
    [Fact]
    public void A_Fortnite_frame_cap_rewrites_only_its_own_line()
    {
        var ini = "[/Script/FortniteGame.FortGameUserSettings]\r\nbUseVSync=True\r\nFrameRateLimit=60.000000\r\n\r\n[ScalabilityGroups]\r\nsg.ShadowQuality=3\r\n";
        var document = IniDocument.Parse(Encoding.UTF8.GetBytes(ini));
        // The choices go through ToOption and back through FromOption before use, so that round
        // trip is covered too.
        var choices = FortniteChoices.FromOption(new FortniteChoices(FrameRateLimit: 144).ToOption())!;

        var change = Assert.IsType<IniKeyChange>(Assert.Single(Fortnite.Changes(WinPath.Parse(@"C:\GameUserSettings.ini"), choices, document)));
        // The change is only returned, not applied, so the test sets it on the document. The
        // expected text differs from the input on one line: 60.000000 becomes 144.000000.
        document.Set(change.Section, change.Key, change.Value);

        Assert.Equal(ini.Replace("FrameRateLimit=60.000000", "FrameRateLimit=144.000000"), Encoding.UTF8.GetString(document.ToBytes()));
    }

    [Fact]
    public void A_UTF16_settings_file_is_written_back_in_UTF16()
    {
        // Encoding.Unicode is UTF-16 little-endian. Its byte-order mark goes first, and the round
        // trip must return the same bytes, mark included.
        var bytes = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("[Section]\r\nKey=1\r\n")).ToArray();

        Assert.Equal(bytes, IniDocument.Parse(bytes).ToBytes());
    }

    [Fact]
    public void Steam_library_folders_are_read_from_libraryfolders_vdf()
    {
        const string vdf = """
            "libraryfolders"
            {
                "0" { "path" "C:\\Program Files (x86)\\Steam" "label" "" }
                // a second drive
                "1" { "path" "D:\\SteamLibrary" "apps" { "730" "1234" } }
            }
            """;

        // The // line and entry 1's nested apps block must be skipped. Only the path values come
        // back, in entry order.
        Assert.Equal([@"C:\Program Files (x86)\Steam", @"D:\SteamLibrary"], Steam.LibraryPaths(vdf));
    }
}
