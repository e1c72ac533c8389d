/*
 * Runs each library once from three command-line arguments: output folder, picture file and card
 * number. It puts a split test into its Enabled group and prints the group that an analytics event
 * carries. It then builds a two-title Blu-ray with a text menu from a still picture and silence,
 * and polls until progress goes negative. Finally it prints the card's network and makes a one-off
 * payment through the PaymentServices base address.
 */
using System;
using System.IO;
using System.Threading;
using Analytics.Events.FVC.SplitTests;
using BDWriter;
using FMMediaFormatsLib;
using FMMediaSourceLib;
using Monetization.Payments.Stripe;
using Monetization.Payments.Stripe.CardParsing;
using SplitTesting.Tests;
using Stubs;

/// <summary>
/// Runs the library's jobs: Example OUTPUT_FOLDER PICTURE CARD_NUMBER
/// </summary>
public static class Program
{
    /// <summary>
    /// IsSubscription is false, so Pay takes the charge request.
    /// </summary>
    private class Offer : IOffer
    {
        public string Identifier { get { return "MegaPack"; } }
        public bool IsSubscription { get { return false; } }
    }

    public static void Main(string[] args)
    {
        var splitTest = new MegaPackEverywhereSplitTest();
        splitTest.Init(MegaPackEverywhereSplitTest.Groups.Enabled);
        Console.WriteLine("Group in the analytics events: " + new MegaPackEverywhere.FirstStartEvent(splitTest.CurrentGroup).Group.Name);

        // The output path is made absolute, and temporary files go under the system temp folder.
        var menu = new BDMenu { DiskTitle = "Example", OutputDirectory = Path.GetFullPath(args[0]), TempDirectory = Path.Combine(Path.GetTempPath(), "bdwriter-example") };
        for (int i = 0; i < 2; i++)
        {
            var picture = new MediaSourceImage();
            // Open returns nonzero when the file can't be read, and the example then stops before
            // anything is saved.
            if (picture.Open(args[1]) != 0)
            {
                Console.WriteLine("Can't read " + args[1]);
                return;
            }
            var silence = new MediaSourceAudioSilence();
            // Durations are in microseconds: 4 s for the first title and 4 + 3*1 = 7 s for the
            // second.
            picture.DurationOriginal = silence.DurationOriginal = (4 + 3 * i) * 1000000L;
            var title = new MediaSourceSyncReader();
            title.AddTrack((int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_VSTREAM, 0, picture, 0);
            title.AddTrack((int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_ASTREAM, 0, silence, 0);
            menu.AddSource(title, "Title " + (i + 1));
            // The first argument is the title's index, in the order AddSource was called.
            menu.SetTrackFormat(i, (int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_VSTREAM, new FormatCodecVideo { CodecBSTR = "libx264", TimeBaseNum = 1, TimeBaseDen = 25 });
            menu.SetTrackFormat(i, (int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_ASTREAM, new FormatCodecAudio { CodecBSTR = "ac3" });
        }
        Console.WriteLine("Blu-ray folder: " + menu.Save(BDMenuType.BD_MENU_TEXT));
        // Progress is polled every 250 ms until it reads negative.
        for (int progress = menu.GetProgress(); progress >= 0; progress = menu.GetProgress())
        {
            Console.WriteLine("Progress: " + progress);
            Thread.Sleep(250);
        }
        Console.WriteLine("Blu-ray folder written to " + menu.OutputDirectory + ": " + menu.getError());

        Console.WriteLine("Card network: " + CardIssuingNetworkParser.Parse(args[2]));

        using (var services = new PaymentServices())
        {
            // Both base addresses point at the same service, so the token request and the payment
            // request both go to it.
            var client = new StripePaymentsClient(services.BaseAddress, services.BaseAddress, "pk_example");
            var payments = new StripePayments(client, new PriceSplitSplitTest().PaymentParametersIdentifier);
            var customer = new Customer
            {
                Email = "ann@example.com", Country = "DE", CardNumber = args[2], ExpiryMonth = "12",
                ExpiryYear = (DateTime.UtcNow.Year + 1).ToString(), Cvc = "123"
            };
            // .Result blocks Main until the asynchronous payment finishes; an exception from it
            // comes out wrapped in an AggregateException.
            Console.WriteLine("Payment: " + payments.Pay(new Offer(), customer).Result.StripeOperationStatus);
        }
    }
}
