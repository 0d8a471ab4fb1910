/*
 * Menu tests start their own player process each and match the screen lines it prints; the last
 * test instead calls the address coding on the Device built in this test process.
 */
using Xunit;

// The devices of one in-process test: the scene and the loop of the player, driven by the test.
public static class InProcess
{
    /// <summary>
    /// Built once in the test process, with the default address and multitouch on, and shared by
    /// every test that uses it, so a test that changes its game resets it before it ends.
    /// </summary>
    public static readonly Device bag = new Device("127.0.0.1", true);
}

public class MenuTests
{
    [Fact]
    public void Start_shows_the_main_menu()
    {
        using Player device = new Player();
        // ExpectScreen escapes and anchors the whole string, so the line must equal Player.Menu
        // exactly.
        device.ExpectScreen(Player.Menu);
    }

    [Fact]
    public void Without_multitouch_a_warning_shows_and_takes_the_menus_clicks_until_okay()
    {
        using Player device = new Player(options: "--no-multitouch");
        device.Expect("^screen: .*window \"No multitouch detected\"");
        // The first click is on Open a bag (the same point as Table.Go) and should be taken by the
        // warning; 478 400 is the window's okay.
        device.Send("click 256 416", "click 478 400");
        device.ExpectScreen(Player.Menu);
        // Had the first click reached the menu, the bag would have opened and printed its "Server
        // IP" box.
        Assert.DoesNotContain(device.Lines, line => line.Contains("Server IP"));
    }

    [Fact]
    public void Share_candy_opens_the_join_dialog_which_keeps_a_malformed_address_and_closes_on_cancel()
    {
        using Player device = new Player();
        // 768 416 is Share candy; the okay click at 478 400 leaves the dialog open because the
        // typed text is no address.
        device.Send("click 768 416", "type not an address", "click 478 400");
        device.Expect("^screen: .*window \"Join game by IP Address\" \\| field \"not an address\"");
        // Look asks for the current screen, not just some earlier printed line.
        Assert.Contains("field \"not an address\"", device.Look().screen);
        // 670 400 is the dialog's cancel.
        device.Send("click 670 400");
        device.ExpectScreen(Player.Menu);
    }

    [Fact]
    public void Escape_goes_back_to_the_menu_and_quits_from_it()
    {
        using Player device = new Player();
        device.Send("click 256 416");
        device.Expect("Server IP");
        device.Send("key Escape");
        device.ExpectScreen(Player.Menu);
        device.Send("key Escape");
        // Exited waits up to 10 seconds for the process to end.
        Assert.True(device.Exited());
    }

    [Fact]
    public void HexToIP_reverses_IPToHex_whose_code_holds_no_digit()
    {
        foreach (string address in new[] { "127.0.0.1", "203.0.113.90" })
        {
            // Each code must hold no digit, and HexToIP must give back the exact address.
            string code = InProcess.bag.game.IPToHex(address);
            Assert.DoesNotMatch("[0-9]", code);
            Assert.Equal(address, InProcess.bag.game.HexToIP(code));
        }
    }
}
