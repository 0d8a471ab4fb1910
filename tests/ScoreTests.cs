/*
 * Score tests play one full game across processes, then call MainController's scoring directly on
 * the shared in-process bag.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Boo.Lang;
using UnityEngine;
using Xunit;

public class ScoreTests
{
    [Fact]
    public void When_time_is_up_the_bag_ranks_the_phones_and_the_highest_score_is_candy_king()
    {
        using Table table = new Table(2);
        table.Pick();
        // One candy goes up to phone 0 (side 1) and two go right to phone 1 (side 2); each flick
        // waits for the phone's log before the next, so the Look afterwards sees the table without
        // that candy.
        foreach ((int phone, int side, string log) in new[] { (0, 1, "Going up"), (1, 2, "Going right"), (1, 2, "Going right") })
        {
            Table.Flick(table.bag, "candy", side);
            table.phones[phone].Expect(log);
        }
        // 45 seconds covers the 30-second timer that Pick sets.
        Match scores = table.bag.Expect(@"box ""PLAYER 0: (-?\d+) PLAYER 1: (-?\d+)""", 45);
        int[] points = { int.Parse(scores.Groups[1].Value), int.Parse(scores.Groups[2].Value) };
        for (int i = 0; i < 2; i++)
        {
            // Each phone is compared with the maximum, so on a tie both phones must show CANDY
            // KING.
            table.phones[i].Expect(points[i] == points.Max() ? "YOU ARE CANDY KING" : "YOU LOSE");
        }
    }

    [Fact]
    public void StartGame_gives_the_six_colours_one_500_two_minus_750_and_three_100_from_a_clean_list_each_game()
    {
        MainController game = InProcess.bag.game;
        for (int i = 0; i < 2; i++)
        {
            // Initialize(false) clears the game before each start; the second round would find
            // twelve scores if the list were kept.
            game.Initialize(false);
            game.StartGame();
            Assert.Equal(new object[] { -750, -750, 100, 100, 100, 500 }, game.candy_scores.OrderBy(score => score));
        }
        // Leaves the shared game reset for later tests.
        game.Initialize(false);
    }

    [Fact]
    public void ReportScore_sums_each_count_times_its_colours_score()
    {
        MainController game = InProcess.bag.game;
        game.StartGameServer();
        game.candy_scores = new List(new object[] { 500, -750, -750, 100, 100, 100 });
        try
        {
            // Counts multiply the scores in order: 2×500 + 1×(−750) + 3×100 = 550.
            game.ReportScore("2#0#1#0#0#3#", new NetworkMessageInfo());
            Assert.Equal(550, game.player_scores[0]);
        }
        finally
        {
            game.DisconnectGame();
        }
    }
}
