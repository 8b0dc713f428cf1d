/*
 * Drives the smaller helper scripts with one frame at a time: the percentage split of zone B
 * buildings, reading a node's zone letter from contact, a camera that follows a player, and red
 * tinting by tag. Each test builds its own scene with Host.NewScene and reads the result after
 * Host.Run.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class OtherScriptsTests
{
    [Theory]
    [InlineData(100, 4, 4)]
    [InlineData(50, 4, 2)]
    [InlineData(50, 5, 2)] // 2.5 rewarding: the third is retagged secured
    [InlineData(0, 3, 0)]
    public void Buildings_Settings_splits_a_zone_by_percentage(int percentage, int buildings, int rewarding)
    {
        Host.NewScene();
        // The boxes stand at x 50 and up with z 60, inside quadrant B.
        var all = Enumerable.Range(0, buildings).Select(i => Scenes.Box("Location_B_Buildings", 50 + i, 0.5f, 60)).ToArray();
        new GameObject().AddComponent<Buildings_Settings>().percentage_of_rewarding_buildings_zone_B = percentage;

        Host.Run(1);

        // A rewarding building is recognised by its full green channel.
        var green = all.Where(b => b.GetComponent<Renderer>().material.color.g == 1).ToArray();
        Assert.Equal(rewarding, green.Length);
        Assert.All(green, b => Assert.Equal("rewarding_building_zone_B", b.tag));
        Assert.All(all.Except(green), b => Assert.Equal("secured_building_zone_B", b.tag));
    }

    [Theory]
    [InlineData(10, 90, "A")]
    [InlineData(90, 90, "B")]
    [InlineData(10, 10, "C")]
    [InlineData(90, 10, "D")]
    [InlineData(200, 200, null)] // touches no zone
    public void NodeLocation_takes_the_zone_letter_from_a_contact(float x, float z, string letter)
    {
        Host.NewScene();
        var area = ExampleScene.BuildArea();
        area.Start();
        // With no nodes set, the test's own node is the only one.
        area.numberOfNavigationNodes = 0;
        area.AreaReset(new GameObject[0]);
        var node = Scenes.Put(area.navigationNodes, x, z);

        Host.Run(1);

        Assert.Equal(letter, node.GetComponent<NodeLocation>().location_of_node);
    }

    [Fact]
    public void CameraScript_keeps_its_offset_to_the_player()
    {
        Host.NewScene();
        var player = new GameObject();
        player.transform.localPosition = new Vector3(1, 0, 1);
        var camera = new GameObject().AddComponent<CameraScript>();
        camera.transform.localPosition = new Vector3(5, 5, 5);
        camera.player = player;
        // The first frame records the offset (5,5,5) − (1,0,1) = (4,5,4).
        Host.Run(1);

        player.transform.localPosition = new Vector3(10, 0, 3);
        Host.Run(1);

        // The new player position (10,0,3) plus the offset (4,5,4) gives (14,5,7).
        Assert.Equal(new Vector3(14, 5, 7), camera.transform.position);
    }

    [Fact]
    public void Highlight_Objects_Tag_tints_the_tagged_objects_red()
    {
        Host.NewScene();
        var tagged = Scenes.Box("mark", 0, 0, 0);
        var other = Scenes.Box("other", 5, 0, 0);
        new GameObject().AddComponent<Highlight_Objects_Tag>().object_name = "mark";

        Host.Run(1);

        Assert.Equal(Color.red, tagged.GetComponent<Renderer>().material.color);
        // An object with a different tag keeps its colour.
        Assert.NotEqual(Color.red, other.GetComponent<Renderer>().material.color);
    }
}
