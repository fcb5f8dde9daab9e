using System.Collections.Generic;
using System.Drawing;
using System.IO;
using GTA;
using GTA.Math;
using Xunit;

/// <summary>One test for each job of the script.</summary>
public class JobTests
{
    private static readonly Color Red = Color.FromArgb(255, 255, 45, 25);

    [Fact]
    public void PlayerBoltFliesFromMuzzleToImpactInTheDefaultColours()
    {
        Session s = new Session(File.ReadAllText(Path.Combine(Session.Dir, "Shipped.ini")));
        Vector3 muzzle = Session.Muzzle(s.Player);
        Vector3 impact = new Vector3(0f, 30f, 1f);
        Session.Fire(s.Player, impact);

        List<DrawnItem> first = s.Run(1, 0.002f);
        DrawnItem core = first.Find(d => d.Kind == "line");
        // The bolt grows out of the muzzle, its core lightened, four side lines in the colour.
        Assert.True(Vector3.Distance(core.From, muzzle) < 0.01f);
        Assert.Equal(Color.FromArgb(255, 255, 165, 145), core.Colour);
        Assert.Equal(4, first.FindAll(d => d.Kind == "line" && d.Colour == Red).Count);
        DrawnItem flash = Session.At(first, "light", muzzle);
        Assert.Equal(Red, flash.Colour);
        Assert.Equal(new[] { 4.5f, 9f }, new[] { flash.Range, flash.Intensity });
        DrawnItem head = Session.At(first, "light", core.To);
        Assert.Equal(new[] { 2.2f, 4.5f }, new[] { head.Range, head.Intensity });

        List<DrawnItem> rest = s.Run(60);
        Assert.True(Vector3.Distance(rest.FindLast(d => d.Kind == "line").To, impact) < 0.1f);
        Assert.NotNull(rest.Find(d => d.Kind == "light" && d.From == impact && d.Range == 3f && d.Intensity == 6f && d.Colour == Red));
        DrawnItem ptfx = Session.At(rest, "ptfx", impact);
        Assert.Equal("core/bul_gen", ptfx.Name);
        Assert.Equal(Red, ptfx.Colour);
        Assert.Equal(0.6f, ptfx.Intensity);
        Assert.Null(rest.Find(d => d.Kind == "sound"));
    }
}
