/*
 * Table tests open a bag, join phones, pick bowls and pour candy in separate processes, then check
 * objects, screens and logs. Some tests flick, tap, tilt or press debug keys on the bag. Others
 * spawn bowls or compute flick angles on the shared in-process bag.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

public class TableTests
{
    /// <summary>
    /// Reads the whole-number x after "at" on each object line of a Look.
    /// </summary>
    private static float[] Xs(Player device) => device.Look().objects.Select(o => float.Parse(Regex.Match(o, @"at (\d+),").Groups[1].Value)).ToArray();

    [Fact]
    public void GO_spawns_four_bowls_and_a_bowl_flicked_into_a_wall_gives_each_phone_in_turn_that_side()
    {
        using Table table = new Table(2);
        // The second Go, sent after the phones have joined, spawns the bowls.
        table.bag.Send(Table.Go);
        table.phones[0].ExpectScreen("screen: pick_bowl");
        // Waits a second before looking, so the bowls are on the table.
        Thread.Sleep(1000);
        // The third word of "object: bowl COLOUR at …" is the colour, so there must be four
        // distinct colours.
        Assert.Equal(4, table.bag.Look().objects.Select(o => o.Split(' ')[2]).Distinct().Count());
        string colour = Table.Flick(table.bag, "bowl", 1);
        table.bag.Expect("Assign Player 0 to side 1");
        table.phones[0].ExpectScreen("screen: menu_bg | box \"GET CANDIES, WIN GAME. TAP TO READY\"");
        // The phone's only object is the bowl that was flicked to it.
        Assert.Contains("object: bowl " + colour + " at", table.phones[0].Look().objects.Single());
        table.phones[1].ExpectScreen("screen: pick_bowl");
        Table.Flick(table.bag, "bowl", 2);
        table.bag.Expect("Assign Player 1 to side 2");
        // No bowl is left once every phone has picked.
        Assert.DoesNotContain(table.bag.Look().objects, o => o.Contains("bowl"));
    }

    [Fact]
    public void Each_round_spawns_the_bowls_no_farther_out_than_the_first()
    {
        Device bag = InProcess.bag;
        for (int round = 0; round < 3; round++)
        {
            bag.game.SpawnBowls();
            foreach (GameObject bowl in GameObject.FindGameObjectsWithTag("bowl"))
            {
                // With 100 GUI points a unit, both |x| and |z| must lie between 120 and 240 points
                // from the centre in every round.
                Assert.InRange(Math.Abs(bowl.transform.position.x), 1.2f, 2.4f);
                Assert.InRange(Math.Abs(bowl.transform.position.z), 1.2f, 2.4f);
            }
            // Clears the bowls before the next round spawns new ones.
            bag.game.Initialize(false);
        }
    }

    [Fact]
    public void After_the_last_pick_the_bag_pours_the_candy_and_the_phones_are_in_the_game()
    {
        using Table table = new Table(1);
        table.Pick();
        table.phones[0].ExpectScreen("screen: ");
        // Pick's default candy slider, y 500, pours 7 candies.
        Assert.Equal(7, table.bag.Look().objects.Count(o => o.StartsWith("object: candy")));
    }

    [Fact]
    public void A_candy_flicked_into_a_joined_side_lands_on_that_phone_in_its_colour()
    {
        using Table table = new Table(1);
        // y 510 pours 1 candy, so the flicked candy is the only one, and none should remain on the
        // bag afterwards.
        table.Pick(510);
        string colour = Table.Flick(table.bag, "candy", 1);
        table.phones[0].Expect("Going up");
        Assert.Contains(table.phones[0].Look().objects, o => o.StartsWith("object: candy " + colour + " at"));
        Assert.DoesNotContain(table.bag.Look().objects, o => o.Contains("candy"));
    }

    [Fact]
    public void A_flick_towards_a_joined_side_warns_that_phone_for_half_a_second()
    {
        using Table table = new Table(1);
        table.Pick(510);
        Table.Flick(table.bag, "candy", 1);
        table.phones[0].ExpectScreen("screen: warning_center");
        // Within 2 seconds the warning must be gone, leaving an empty screen line.
        table.phones[0].ExpectScreen("screen: ", 2);
    }

    [Fact]
    public void A_tap_on_empty_table_plays_a_miss_sound()
    {
        using Table table = new Table(1);
        table.bag.Send(Table.Go);
        table.phones[0].ExpectScreen("screen: pick_bowl");
        // A touch starting and ending at 20,20 is a tap on a corner with nothing on it.
        table.bag.Send("touch 20 20 20 20");
        table.bag.Expect("^sound: miss_0[1-4]$");
    }

    [Fact]
    public void A_tilt_turns_gravity_and_the_candy_slides()
    {
        using Table table = new Table(1);
        table.Pick();
        Thread.Sleep(1000);
        float before = Xs(table.bag).Sum();
        // After the tilt and a 1-second wait, the candies' x values must sum to over 100 points
        // more than before.
        table.bag.Send("tilt 1 0 -1", "wait 1");
        Thread.Sleep(1500);
        Assert.True(Xs(table.bag).Sum() > before + 100);
    }

    [Fact]
    public void Debug_keys_pour_candy_and_show_warnings_and_a_mouse_drag_flicks_a_candy()
    {
        using Table table = new Table(1);
        table.Pick(510);
        table.bag.Send("key C");
        // After key C the bag lists 51 objects, where before it had only the one candy from
        // Pick(510).
        Assert.Equal(51, table.bag.Look().objects.Length);
        table.bag.Send("key Alpha1", "key Alpha2", "key Alpha3");
        // Each warning is checked on its own line; ".*" lets warnings that are still showing stand
        // before it.
        table.bag.Expect("^screen: warning_left");
        table.bag.Expect("^screen: .*warning_center");
        table.bag.Expect("^screen: .*warning_right");
        // Same flick as before, sent as a mouse drag instead of a touch.
        Table.Flick(table.bag, "candy", 1, "drag");
        table.phones[0].Expect("Going up");
    }

    [Fact]
    public void A_phone_that_drops_mid_game_ends_it_for_everyone()
    {
        using Table table = new Table(2);
        table.Pick();
        table.phones[1].Dispose();
        // The bag names the dropped phone's address; phone 1 was 127.0.0.3.
        table.bag.Expect("box \"Lost connection to 127.0.0.3\"");
        table.phones[0].Expect(@"^screen: menu_bg \| logo \| \[Open a bag!\]");
        table.bag.Send("click 478 400");
        table.bag.ExpectScreen(Player.Menu);
    }

    [Fact]
    public void AdjustAngle_turns_a_flick_from_any_quarter_down_the_receiving_screen()
    {
        MainController game = InProcess.bag.game;
        // Flick angles go counterclockwise from straight up: (0,1) is 0°, (−1,0) is 90°, (0,−1) is
        // 180° and (1,0) is 270°. AdjustAngle must turn each of these into (0,1), to three
        // decimals.
        foreach ((Vector2 flick, float angle) in new[] { (new Vector2(0, 1), 0f), (new Vector2(-1, 0), 90f), (new Vector2(0, -1), 180f), (new Vector2(1, 0), 270f) })
        {
            Assert.Equal(angle, game.GetAngle(flick), 3);
            Vector2 adjusted = game.AdjustAngle(flick);
            Assert.Equal(0, adjusted.x, 3);
            Assert.Equal(1, adjusted.y, 3);
        }
    }
}
