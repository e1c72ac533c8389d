/*
 * Determines a rate group asynchronously, reporting the group string or a failure through events
 * rather than a return value.
 */
namespace Toggling.Experiments.PricesByPayabilityRateExperiment
{
    public delegate void PayabilityRateEventHandler(string rateGroup);
    public delegate void PayabilityRateFailEventHandler();

    public interface IPayabilityRateProvider
    {
        event PayabilityRateEventHandler RateDetermined;
        event PayabilityRateFailEventHandler RateDeterminationFailed;

        void DetermineRateAsync();
    }
}
