using SwitchKeep.Core;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;
using Xunit;

namespace SwitchKeep.Tests;

/// <summary>The rules of the configuration text: what the normalizer drops, masking, the diff, the restore text.</summary>
public class ConfigTextTests
{
    [Theory]
    [InlineData(Vendor.CiscoIos,
        "Building configuration...\n\nCurrent configuration : 1234 bytes\n!\n! Last configuration change at 10:15:32 UTC Mon Mar 4 2024 by admin\n! NVRAM config last updated at 10:16:00 UTC Mon Mar 4 2024 by admin\nversion 15.2\nntp clock-period 17179869\nhostname sw1\nend\n",
        "!\nversion 15.2\nhostname sw1\nend\n", "admin", "10:15:32 UTC Mon Mar 4 2024")]
    [InlineData(Vendor.CiscoIos, "! No configuration change since last restart\nhostname sw1\n", "hostname sw1\n", "", "")]
    [InlineData(Vendor.Fortinet,
        "#config-version=FGT60F-7.2.5-FW-build1517-230606:opmode=0:vdom=0:user=jdoe\n#conf_file_ver=8812\n#buildno=1517\n#global_vdom=1\nconfig system global\n    set hostname \"fw1\"\nend\n",
        "config system global\n    set hostname \"fw1\"\nend\n", "jdoe", "")]
    [InlineData(Vendor.ArubaOsSwitch, "Running configuration:\n\n; J9773A Configuration Editor\nhostname \"sw2\"\n", "; J9773A Configuration Editor\nhostname \"sw2\"\n", "", "")]
    public void NormalizerDropsWhatChangesWithoutAChange(Vendor vendor, string raw, string text, string by, string at)
        => Assert.Equal(new NormalizedConfig(text, by, at), ConfigNormalizer.Normalize(vendor, raw));

    [Theory]
    // Cisco IOS
    [InlineData("enable secret 5 $1$mERr$hx5rVt7rPNoS4wqbXKX7m0", "enable secret 5 <hidden>")]
    [InlineData("enable password cisco", "enable password <hidden>")]
    [InlineData("username admin privilege 15 secret 9 $9$abc", "username admin privilege 15 secret 9 <hidden>")]
    [InlineData(" password 7 0822455D0A16", " password 7 <hidden>")]
    [InlineData(" password letmein", " password <hidden>")]
    [InlineData("snmp-server community public RO 10", "snmp-server community <hidden> RO 10")]
    [InlineData("tacacs-server host 10.0.0.9 key 7 045802150C2E", "tacacs-server host 10.0.0.9 key 7 <hidden>")]
    [InlineData("radius-server key s3cret", "radius-server key <hidden>")]
    [InlineData(" key 7 104D000A0618", " key 7 <hidden>")]
    [InlineData("crypto isakmp key VPNKEY address 192.0.2.1", "crypto isakmp key <hidden> address 192.0.2.1")]
    [InlineData(" pre-shared-key local Sh4red", " pre-shared-key local <hidden>")]
    [InlineData(" ip ospf message-digest-key 1 md5 7 0822455D0A16", " ip ospf message-digest-key 1 md5 7 <hidden>")]
    // ArubaOS-Switch
    [InlineData("password manager user-name \"admin\" sha1 \"5baa61e4c9b93f3f\"", "password manager user-name \"admin\" sha1 \"<hidden>\"")]
    [InlineData("snmp-server community \"private\" unrestricted", "snmp-server community \"<hidden>\" unrestricted")]
    [InlineData("radius-server host 10.0.0.5 key \"rad key\"", "radius-server host 10.0.0.5 key \"<hidden>\"")]
    // FortiOS
    [InlineData("        set password ENC SH2nlSm9QL9tapcHPXIqAXvX7vBJuuqu", "        set password ENC <hidden>")]
    [InlineData("        set psksecret ENC qV7kXw==", "        set psksecret ENC <hidden>")]
    [InlineData("        set secret plain", "        set secret <hidden>")]
    // Lines that only look like secrets stay as they are.
    [InlineData("service password-encryption", "service password-encryption")]
    [InlineData("password manager", "password manager")]
    [InlineData(" key 1", " key 1")]
    [InlineData("        set keylife 28800", "        set keylife 28800")]
    public void MaskerHidesTheSecretAndKeepsTheLine(string line, string masked)
        => Assert.Equal(masked, SecretMasker.MaskText(line));

    [Fact]
    public void MaskerHidesAWholePrivateKeyBlockOneLineForEachLine()
    {
        string[] lines = ["    edit \"vpn\"", "        set private-key \"-----BEGIN ENCRYPTED PRIVATE KEY-----", "MIIFHDBOBgkqhkiG9w0BBQ0wQTAp", "-----END ENCRYPTED PRIVATE KEY-----\"", "    next"];
        Assert.Equal(["    edit \"vpn\"", "        set private-key \"<hidden>", "<hidden>", "<hidden>\"", "    next"], SecretMasker.MaskLines(lines));
    }

    [Fact]
    public void DiffListsEveryLineInOrderRemovedBeforeAdded()
    {
        var diff = ConfigDiff.Compute("a\nb\nc\nd\ne\n", "a\nB\nc\ne\nf\n");
        Assert.Equal([(DiffKind.Same, "a"), (DiffKind.Removed, "b"), (DiffKind.Added, "B"), (DiffKind.Same, "c"), (DiffKind.Removed, "d"), (DiffKind.Same, "e"), (DiffKind.Added, "f")],
            diff.Lines.Select(l => (l.Kind, l.Text)));
        Assert.Equal((2, 2), (diff.Added, diff.Removed));
        Assert.Equal("@@ -1,5 +1,5 @@\n a\n-b\n+B\n c\n-d\n e\n+f\n", ConfigDiff.ToUnified(diff));
    }

    [Fact]
    public void DiffOfAHundredThousandLinesGivesEachDistantChangeItsOwnGroup()
    {
        // The only diff here with changes far apart, so the only one whose unified text has more than one group.
        var old = Enumerable.Range(0, 100_000).Select(i => i % 10 == 0 ? "!" : $" description port {i}").ToList();
        var changed = old.ToList();
        changed[20_000] = " description uplink";
        changed.RemoveAt(50_000);
        changed.Insert(90_000, " shutdown");
        var diff = ConfigDiff.Compute(string.Join("\n", old), string.Join("\n", changed));
        var unified = ConfigDiff.ToUnified(diff);
        Assert.Equal((2, 2), (diff.Added, diff.Removed));
        Assert.Equal(3, unified.Split('\n').Count(l => l.StartsWith("@@")));
    }

    [Fact]
    public void RestoreTextForCiscoUndoesUnderTheParentSection()
    {
        var device = new DeviceConfig { Name = "core-sw1", Host = "192.0.2.10", Vendor = Vendor.CiscoIos };
        var older = "hostname core\n!\ninterface Gi0/1\n description old\n no shutdown\n!\ninterface Gi0/2\n shutdown\n!\nenable secret 5 $1$old\n";
        var current = "hostname core\n!\ninterface Gi0/1\n description new\n no shutdown\n!\ninterface Gi0/2\n!\ninterface Loopback5\n ip address 10.9.9.9 255.255.255.255\n!\nno ip http server\nenable secret 5 $1$old\n";
        var text = RestoreText.Build(device, "3/4/2024 10:15", older, current);
        Assert.StartsWith("! Restore text for core-sw1 (192.0.2.10)", text);
        Assert.Contains("3/4/2024 10:15", text);
        Assert.EndsWith("interface Gi0/1\n no description new\n description old\nexit\ninterface Gi0/2\n shutdown\nexit\nno interface Loopback5\nip http server\n", text);
    }

    [Fact]
    public void RestoreTextForFortiOsUnsetsAndDeletesInsideConfigEdit()
    {
        var device = new DeviceConfig { Name = "fw1", Host = "192.0.2.1", Vendor = Vendor.Fortinet };
        var older = "config firewall address\n    edit \"srv\"\n        set subnet 10.0.0.1 255.255.255.255\n        set comment \"web\"\n    next\nend\nconfig user local\n    edit \"bob\"\n        set passwd ENC oldsecret\n    next\nend\n";
        var current = "config firewall address\n    edit \"srv\"\n        set subnet 10.0.0.2 255.255.255.255\n        set color 3\n    next\n    edit \"new\"\n        set subnet 10.0.0.3 255.255.255.255\n    next\nend\nconfig user local\n    edit \"bob\"\n        set passwd ENC newsecret\n    next\nend\n";
        var text = RestoreText.Build(device, "yesterday", older, current);
        Assert.StartsWith("# Restore text for fw1", text);
        Assert.EndsWith("config firewall address\n    edit \"srv\"\n        unset color\n        set subnet 10.0.0.1 255.255.255.255\n        set comment \"web\"\n    next\n    delete \"new\"\nend\n"
            + "config user local\n    edit \"bob\"\n        set passwd ENC oldsecret\n    next\nend\n", text);
    }
}
