/*
 * Runs StripePayments through a real StripePaymentsClient against the loopback PaymentServices
 * stub, which serves both the token address and the payment address. Each test gets its own stub,
 * so Paid starts false and LastPaymentPath starts null. Tests set Paid, then check the returned
 * status and which payment request, if any, reached the stub. The card network test calls the
 * parser directly and does not use the stub.
 */
using System;
using System.Threading.Tasks;
using Monetization.Payments.Stripe;
using Monetization.Payments.Stripe.CardParsing;
using SplitTesting.Tests;
using Stubs;
using Xunit;

public class PaymentTests : IDisposable
{
    private readonly PaymentServices services = new PaymentServices();

    public void Dispose()
    {
        services.Dispose();
    }

    private class Offer : IOffer
    {
        public string Identifier { get; set; }
        public bool IsSubscription { get; set; }
    }

    /// <summary>
    /// The defaults describe a card the stub accepts: the number passes the Luhn check, and a null
    /// year becomes next year, so only the arguments a test passes can make it fail.
    /// </summary>
    private Task<PaymentResult> Pay(bool subscription, string number = "4242424242424242", string month = "12", string year = null, string cvc = "123")
    {
        var client = new StripePaymentsClient(services.BaseAddress, services.BaseAddress, "pk_test");
        var payments = new StripePayments(client, new PriceSplitSplitTest().PaymentParametersIdentifier);
        var customer = new Customer
        {
            Email = "ann@example.com", Country = "DE", CardNumber = number, ExpiryMonth = month,
            ExpiryYear = year ?? (DateTime.UtcNow.Year + 1).ToString(), Cvc = cvc
        };
        // IsSubscription sends the payment to /subscription instead of /charge, and
        // LastPaymentPath records which one was used.
        return payments.Pay(new Offer { Identifier = "mega-pack", IsSubscription = subscription }, customer);
    }

    [Fact]
    public async Task PaidChargeSucceeds()
    {
        services.Paid = true;
        Assert.Equal(StripeOperationStatus.Success, (await Pay(false)).StripeOperationStatus);
        Assert.Equal("/charge", services.LastPaymentPath);
    }

    [Fact]
    public async Task UnpaidChargeFails()
    {
        // Paid stays false, so the stub answers 402 with an unpaid status.
        Assert.Equal(StripeOperationStatus.Fail, (await Pay(false)).StripeOperationStatus);
    }

    [Fact]
    public async Task SubscriptionOfferGoesToTheSubscriptionRequest()
    {
        services.Paid = true;
        Assert.Equal(StripeOperationStatus.Success, (await Pay(true)).StripeOperationStatus);
        Assert.Equal("/subscription", services.LastPaymentPath);
    }

    [Theory]
    [InlineData("4242424242424241", "12", null, "123", StripeOperationStatus.InvalidCardNumber)]
    [InlineData("4242424242424242", "12", null, "12", StripeOperationStatus.InvalidCVC)]
    [InlineData("4242424242424242", "13", null, "123", StripeOperationStatus.InvalidExpiryMonth)]
    [InlineData("4242424242424242", "12", "2001", "123", StripeOperationStatus.InvalidExpiryYear)]
    public async Task RejectedCardFieldGivesItsStatus(string number, string month, string year, string cvc, StripeOperationStatus expected)
    {
        // With Paid true, a failure can only come from token creation; a null LastPaymentPath
        // shows that no payment request followed. The year 2001 is already past.
        services.Paid = true;
        Assert.Equal(expected, (await Pay(false, number, month, year, cvc)).StripeOperationStatus);
        Assert.Null(services.LastPaymentPath);
    }

    [Fact]
    public void CardNumberTellsItsNetwork()
    {
        Assert.Equal(CardIssuingNetwork.Visa, CardIssuingNetworkParser.Parse("4242424242424242"));
        Assert.Equal(CardIssuingNetwork.Mastercard, CardIssuingNetworkParser.Parse("5555555555554444"));
        Assert.Equal(CardIssuingNetwork.Mastercard, CardIssuingNetworkParser.Parse("5425233430109903"));
        Assert.Equal(CardIssuingNetwork.AmericanExpress, CardIssuingNetworkParser.Parse("370000000000002"));
        Assert.Equal(CardIssuingNetwork.Default, CardIssuingNetworkParser.Parse("6011000000000004"));
    }
}
