/*
 * Checks the rules behind three panels: BootMap's private static Matches, called through
 * reflection; SocMap's chip-name lookup and its choice of storage kind; and
 * VendorDetect.GuessStorage's choice among eMMC, UFS and NAND.
 */
using System.Reflection;

namespace AtlasDecompiler.Tests;

public class PanelRuleTests
{
    [Fact]
    public void BootMapShortKeysMatchWholeTokensOnly()
    {
        // Matches is private and static, so it is fetched by reflection. The local wrapper unboxes
        // its bool result.
        var m = typeof(BootMap).GetMethod("Matches", BindingFlags.Static | BindingFlags.NonPublic)!;
        bool Matches(string region, string keys) => (bool)m.Invoke(null, new object[] { region, keys })!;
        Assert.True(Matches("lk_a", "lk,uboot"));
        // "bulk" ends in "lk" but is not the token "lk", so it must not match. By contrast,
        // "my_preloader_a" is expected to match "preloader" as an underscore-separated part.
        Assert.False(Matches("bulk", "lk"));
        Assert.True(Matches("my_preloader_a", "preloader"));
        Assert.True(Matches("boot", " tee , boot "));
        // An empty key list matches no region.
        Assert.False(Matches("boot", ""));
    }

    [Fact]
    public void SocMapLooksUpAliasesAndOrdersStorage() => Ui.Run(() =>
    {
        using var soc = new SocMap();
        soc.SetSoc("qcom,msm8953-board");
        Assert.Equal("Snapdragon 450", soc.Name);
        soc.SetSoc("exynos 850");
        // A chip name the lookup does not know falls back to the generic name.
        Assert.Equal("ARM SoC (generik)", soc.Name);
        soc.SetSoc("SD680");
        Assert.Equal("UFS 2.x", soc.StorageSpec().Kind);
        soc.StorageOverride = "eMMC 5.1/UFS 2.2";
        // When the override names two kinds, the eMMC one wins over UFS.
        Assert.Equal("eMMC 5.1", soc.StorageSpec().Kind);
        soc.StorageOverride = "UFS 3.1";
        // BitsPerTransfer is checked together with the kind, with 4 expected for UFS 3.1.
        Assert.Equal(("UFS 3.x", 4), (soc.StorageSpec().Kind, soc.StorageSpec().BitsPerTransfer));
        soc.StorageOverride = "nand";
        Assert.Equal("NAND", soc.StorageSpec().Kind);
    });

    [Fact]
    public void GuessStorageOrdersEmmcUfsNand()
    {
        Assert.Equal("eMMC", VendorDetect.GuessStorage(new[] { "lun0", "ext_csd" }));
        // Partition names decide first, so boot1 gives eMMC even though the second argument names
        // ufshc.
        Assert.Equal("eMMC", VendorDetect.GuessStorage(new[] { "boot1", "super" }, "ufshc"));
        // With no telling partition name, ufshc in the second argument gives UFS even though sdhci
        // also appears.
        Assert.Equal("UFS", VendorDetect.GuessStorage(new[] { "super" }, "ufshc sdhci"));
        Assert.Equal("NAND FLASH", VendorDetect.GuessStorage(new[] { "ubi0" }));
        Assert.Equal("eMMC", VendorDetect.GuessStorage(new string[0], "sdhci"));
        // Names with no storage hint give an empty string, not a default kind.
        Assert.Equal("", VendorDetect.GuessStorage(new[] { "system", "vendor" }));
    }
}
