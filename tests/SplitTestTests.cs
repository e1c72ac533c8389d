/*
 * Initialises the split test with its last group, named Disabled. It then checks that this same
 * instance is the current group and that both event types carry it unchanged, with
 * PaySelectedEvent also keeping the payment system name.
 */
using System.Linq;
using Analytics.Events.FVC.SplitTests;
using SplitTesting.Tests;
using Xunit;

public class SplitTestTests
{
    [Fact]
    public void TheUsersGroupIsKnownAndCarriedByTheEvents()
    {
        var splitTest = new MegaPackEverywhereSplitTest();
        var group = splitTest.TestGroups.Last();
        splitTest.Init(group);

        Assert.Same(group, splitTest.CurrentGroup);
        Assert.Equal("Disabled", splitTest.CurrentGroup.Name);
        Assert.Same(group, new MegaPackEverywhere.ShowOfferEvent(splitTest.CurrentGroup).Group);
        var paySelected = new MegaPackEverywhere.PaySelectedEvent(splitTest.CurrentGroup, "Stripe");
        Assert.Same(group, paySelected.Group);
        Assert.Equal("Stripe", paySelected.PaymentSystem);
    }
}
