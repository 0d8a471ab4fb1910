using System;
using System.IO;
using System.Threading;
using Xunit;

public class NetworkTests
{
    [Fact]
    public void An_open_bag_shows_its_connect_icons_sliders_address_and_GO_once_a_phone_joined()
    {
        using Player bag = new Player();
        bag.Send(Table.Go);
        // With no phone joined, all four slots read noplayer, the sliders show 100 and 60, and
        // there is no [GO].
        bag.ExpectScreen("screen: menu_bg | noplayer | noplayer | noplayer | noplayer | slider 100 | slider 60 | sliderkey_candy | sliderkey_time | box \"Server IP: 127.0.0.1\"");
        using Player phone = new Player("127.0.0.2");
        Table.Join(phone, "127.0.0.1");
        phone.ExpectScreen("screen: menu_bg | box \"Pouring candy, please wait...\"");
        // The first slot turns to player and [GO] appears.
        bag.ExpectScreen("screen: menu_bg | player | noplayer | noplayer | noplayer | slider 100 | slider 60 | sliderkey_candy | sliderkey_time | box \"Server IP: 127.0.0.1\" | [GO]");
    }

    [Fact]
    public void The_sliders_set_the_candy_count_and_the_time_limit_from_the_point_clicked()
    {
        using Player bag = new Player();
        // Both sliders take their value from the clicked y: candy at x 620 gives 112 at y 320 (and
        // 7 at y 500, 1 at y 510 in Table.Pick); time at x 820 gives 105 at y 384 (and 30 at y
        // 511).
        bag.Send(Table.Go, "click 620 320", "click 820 384");
        bag.Expect(@"slider 112 \| slider 105 \|");
    }

    [Fact]
    public void A_joined_bag_is_offered_by_name_and_its_address_kept_for_the_next_start()
    {
        // Both phone processes get this directory as XDG_DATA_HOME, so what the first one stores
        // is what the second one reads.
        string prefs = Directory.CreateTempSubdirectory().FullName;
        using Player bag = new Player();
        bag.Send(Table.Go);
        bag.Expect("Server IP");
        using (Player phone = new Player("127.0.0.2", prefs: prefs))
        {
            Table.Join(phone, "127.0.0.1");
            phone.Expect("Pouring candy");
            phone.Send("key Escape");
            // The Share button now names the bag's machine.
            phone.ExpectScreen($"screen: menu_bg | logo | [Open a bag!] | [Share candy with {Environment.MachineName}]");
        }
        using Player again = new Player("127.0.0.2", prefs: prefs);
        again.Send("click 768 416");
        // The join field opens filled with the stored address.
        again.Expect("field \"127.0.0.1\"");
        again.Send("type 127.0.0.9", "click 478 400");
        // The connect attempt fails with a box, which shows the dialog really tried to connect.
        again.Expect("box \"Failed to connect to server: ");
    }

    [Fact]
    public void A_phone_that_met_a_bag_of_another_version_says_so_back_on_the_menu()
    {
        Device bag = InProcess.bag;
        bag.game.version = 2;
        // The in-process bag now reports version 2, so the phone process, still on its own
        // version, sees a mismatch.
        bag.game.Initialize(true);
        // No loop runs for the in-process bag, so while the phone waits this runs one bag frame
        // every 20 ms, the player's own rate.
        Action frame = () =>
        {
            bag.Frame();
            Thread.Sleep(20);
        };
        try
        {
            bag.Command(Table.Go);
            using Player phone = new Player("127.0.0.2");
            Table.Join(phone, "127.0.0.1");
            phone.Expect("Pouring candy", tick: frame);
            phone.Send("key Escape");
            // The mismatch window appears only after Escape takes the phone off the waiting
            // screen.
            phone.Expect("window \"Game versions don't match\"", tick: frame);
            phone.Send("click 478 400");
            phone.ExpectScreen(Player.Menu);
        }
        finally
        {
            // Putting the version back to 1 and disconnecting leaves the shared bag with no open
            // server for the in-process tests that follow.
            bag.game.version = 1;
            bag.game.DisconnectGame();
        }
    }

    [Fact]
    public void A_bag_on_a_port_in_use_and_a_join_where_no_bag_listens_fail_until_okay()
    {
        using Player bag = new Player();
        bag.Send(Table.Go);
        bag.Expect("Server IP");
        using Player second = new Player();
        second.Send(Table.Go);
        second.Expect("window \"A network error has occurred\" \\| box \"Failed to start server: ");
        second.Send("click 478 400");
        second.ExpectScreen(Player.Menu);
        using Player phone = new Player("127.0.0.2");
        // No bag listens on 127.0.0.9.
        Table.Join(phone, "127.0.0.9");
        phone.Expect("box \"Failed to connect to server: ");
        phone.Send("click 478 400");
        phone.ExpectScreen(Player.Menu);
    }

    [Fact]
    public void A_phone_whose_bag_goes_away_lost_its_connection()
    {
        using Table table = new Table(1);
        // Closing the bag's input ends its process, or it is killed after 10 seconds.
        table.bag.Dispose();
        table.phones[0].Expect("box \"Lost connection to server.\"");
        table.phones[0].Send("click 478 400");
        table.phones[0].Expect(@"^screen: menu_bg \| logo \| \[Open a bag!\]");
    }
}
