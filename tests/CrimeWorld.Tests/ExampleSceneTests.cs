/*
 * Runs the whole example scene for up to 5000 frames, then checks the episode counter and the rows
 * in the two files it writes.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ExampleSceneTests
{
    [Fact]
    public void Example_scene_runs_three_episodes_and_writes_move_and_offence_rows()
    {
        Host.NewScene();
        var dir = Scenes.TempDir();
        var settings = ExampleScene.Build(dir);

        var frames = Host.Run(5000);

        // One frame for the first reset, then 200 steps for each of two episodes.
        Assert.Equal(401, frames);
        Assert.Equal(3, settings.episode_counter);
        // Column 1 of each row in the main file is the action name.
        var actions = File.ReadLines(settings.filepath).Select(r => r.Split(',')[1]).ToList();
        // Two episodes of 200 steps each, multiplied by 3.
        Assert.Equal(2 * 200 * 3, actions.Count(a => a == "MOVE"));
        Assert.Contains("OFFENCE", actions);
        Assert.True(File.ReadLines(settings.filepath_target_data).Count() > 400);
        // Deletes the temporary directory and all its files.
        Directory.Delete(dir, true);
    }
}
