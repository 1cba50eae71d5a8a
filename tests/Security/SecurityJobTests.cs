/*
 * Exercises the security layer through its public calls. A licence signed with a fresh key pair is
 * checked at instants before, inside, near the end of and after its validity window. Update
 * statements are signed and verified. Session tokens are issued, validated against an optional
 * directory lookup, expired and revoked. One policy is evaluated against one flow. Each test
 * builds its own keys or store, so the tests share no state except the fixed instant Now.
 */
using System.Text;
using CalvoVan.Core.Enums;
using CalvoVan.Core.Models;
using CalvoVan.Security.Accounts;
using CalvoVan.Security.Authorization;
using CalvoVan.Security.Policies;
using CalvoVan.Security.Trust;

namespace CalvoVan.Tests.Security;

public class SecurityJobTests
{
    /// <summary>
    /// Every check uses offsets from this fixed instant rather than the real clock, so the state
    /// each assertion expects depends only on those offsets.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Licence_IsIssuedThenCheckedAcrossItsLife()
    {
        var (privatePem, publicPem) = Signing.GenerateKeyPair();
        // The licence allows 25 nodes and one feature for exactly one year from Now; the later
        // checks step just inside and just outside that year.
        var license = Licensing.Issue(new LicenseDocument("Acme", 25, Now, Now.AddYears(1), ["capture"]), privatePem);

        var valid = Licensing.Check(license, publicPem, Now.AddDays(10));
        Assert.Equal(LicenseState.Valid, valid.State);
        // The node limit is inclusive (25 passes, 26 fails), and feature lookup ignores case,
        // since 'CAPTURE' matches the issued 'capture'.
        Assert.True(valid.AllowsNodes(25) && !valid.AllowsNodes(26) && valid.HasFeature("CAPTURE") && !valid.HasFeature("vpn"));
        // Five days before the end gives ExpiringSoon, five days after gives Grace and thirty days
        // after gives Expired, so the grace period ends somewhere between those two offsets.
        Assert.Equal(LicenseState.ExpiringSoon, Licensing.Check(license, publicPem, Now.AddYears(1).AddDays(-5)).State);
        Assert.Equal(LicenseState.Grace, Licensing.Check(license, publicPem, Now.AddYears(1).AddDays(5)).State);
        Assert.Equal(LicenseState.Expired, Licensing.Check(license, publicPem, Now.AddYears(1).AddDays(30)).State);
        Assert.Equal(LicenseState.NotYetValid, Licensing.Check(license, publicPem, Now.AddDays(-1)).State);
        Assert.False(Licensing.Check(license, publicPem, Now.AddDays(-1)).Usable);
        // A blank licence string reports Missing, not Invalid.
        Assert.Equal(LicenseState.Missing, Licensing.Check(" ", publicPem, Now).State);

        // One extra leading character, or text that is not in the expected encoded form, must make
        // the licence Invalid.
        var damaged = "x" + license;
        Assert.Equal(LicenseState.Invalid, Licensing.Check(damaged, publicPem, Now).State);
        Assert.Equal(LicenseState.Invalid, Licensing.Check("not-base64!.sig", publicPem, Now).State);
        var (_, otherPublic) = Signing.GenerateKeyPair();
        // A licence checked with a public key that did not sign it is Invalid and not Usable, even
        // inside its validity window.
        var wrongKey = Licensing.Check(license, otherPublic, Now.AddDays(10));
        Assert.Equal(LicenseState.Invalid, wrongKey.State);
        Assert.False(wrongKey.Usable);
    }

    [Fact]
    public void UpdateStatement_SignsAndVerifiesOnlyItsOwnVersionAndDigest()
    {
        var (privatePem, publicPem) = Signing.GenerateKeyPair();
        var signature = Signing.Sign(Signing.UpdateStatement("1.2.0", "ABCDEF"), privatePem);
        // UpdateStatement normalises its inputs: the padded, lower-case version and digest produce
        // bytes that still verify against the signature made from the clean form, while a
        // different version does not.
        Assert.True(Signing.Verify(Signing.UpdateStatement(" 1.2.0", "abcdef "), signature, publicPem));
        Assert.False(Signing.Verify(Signing.UpdateStatement("1.2.1", "abcdef"), signature, publicPem));
        // A malformed signature string makes Verify return false instead of throwing.
        Assert.False(Signing.Verify(Encoding.UTF8.GetBytes("x"), "%%%", publicPem));
    }

    [Fact]
    public void Sessions_IssueValidateExpireFollowTheDirectoryAndRevoke()
    {
        var store = new SessionStore();
        var user = new UserAccount("alice", "Alice", SecurityRole.NetworkAdmin);
        var token = store.Issue(user, Now, TimeSpan.FromHours(1));

        Assert.Equal(SecurityRole.NetworkAdmin, store.Validate(token, Now.AddMinutes(5))!.Role);
        // The lookup result overrides the role captured at issue time. A disabled account, or a
        // lookup that returns null, makes Validate return null.
        Assert.Equal(SecurityRole.Auditor, store.Validate(token, Now, _ => user with { Role = SecurityRole.Auditor })!.Role);
        Assert.Null(store.Validate(token, Now, _ => user with { Disabled = true }));
        Assert.Null(store.Validate(token, Now, _ => null));
        Assert.Null(store.Validate("forged", Now));

        var other = store.Issue(user, Now);
        // RevokeUser matches the user name without regard to case, so 'ALICE' revokes tokens
        // issued to 'alice'.
        store.RevokeUser("ALICE");
        Assert.Null(store.Validate(other, Now));

        var shortLived = store.Issue(user, Now, TimeSpan.FromMinutes(1));
        // Two minutes after issue is past the one-minute lifetime, so the token is rejected.
        Assert.Null(store.Validate(shortLived, Now.AddMinutes(2)));
        var revoked = store.Issue(user, Now);
        store.Revoke(revoked);
        Assert.Null(store.Validate(revoked, Now));
    }

    [Fact]
    public void PolicyEvaluator_MatchesByConditionsWindowAndEnabledFlag()
    {
        // One outbound TCP flow that meets every condition of the policy below.
        var flow = new Flow
        {
            FlowId = Guid.NewGuid(), NodeId = Guid.NewGuid(), StartedAtUtc = Now, Direction = Direction.Outbound,
            LocalIp = "127.0.0.1", LocalPort = 50000, RemoteIp = "127.0.0.2", RemotePort = 443,
            Transport = TransportProtocol.Tcp, ProcessName = "chrome.exe", RemoteDomain = "video.example", State = FlowState.Active,
        };
        // The conditions combine a process-name prefix given in upper case against a lower-case
        // name, a domain substring and a transport equality. The policy is effective from one day
        // before Now until one day after.
        var policy = new CalvoVan.Core.Models.Policy
        {
            PolicyId = Guid.NewGuid(), Version = 1, Name = "No video", Action = PolicyAction.Block,
            Conditions = [new() { Field = "process_name", Operator = "starts_with", Value = "CHROME" },
                          new() { Field = "remote_domain", Operator = "contains", Value = "video" },
                          new() { Field = "transport", Operator = "equals", Value = "tcp" }],
            EffectiveFromUtc = Now.AddDays(-1), EffectiveUntilUtc = Now.AddDays(1),
        };
        var evaluator = new PolicyEvaluator();

        var matched = evaluator.Evaluate(policy, flow, Now);
        Assert.True(matched.Matched && matched.WouldBlock && !matched.WouldLimit && !matched.WouldAlert);
        // The same match reports WouldAlert or WouldLimit instead of WouldBlock, depending only on
        // the policy's Action.
        Assert.True(evaluator.Evaluate(policy with { Action = PolicyAction.AlertOnly }, flow, Now).WouldAlert);
        Assert.True(evaluator.Evaluate(policy with { Action = PolicyAction.LimitBandwidth }, flow, Now).WouldLimit);
        // A disabled policy, an instant outside the window on either side, a different transport
        // and a condition on the field 'asn' each give Matched false.
        Assert.False(evaluator.Evaluate(policy with { Enabled = false }, flow, Now).Matched);
        Assert.False(evaluator.Evaluate(policy, flow, Now.AddDays(2)).Matched);
        Assert.False(evaluator.Evaluate(policy, flow, Now.AddDays(-2)).Matched);
        Assert.False(evaluator.Evaluate(policy, flow with { Transport = TransportProtocol.Udp }, Now).Matched);
        Assert.False(evaluator.Evaluate(policy with { Conditions = [new() { Field = "asn", Operator = "equals", Value = "1" }] }, flow, Now).Matched);
    }
}
