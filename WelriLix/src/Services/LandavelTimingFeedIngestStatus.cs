namespace WelriLix.Services;

/// <summary>What LANDAVEL did with one pushed run. It sends the status as its number.</summary>
public enum LandavelTimingFeedIngestStatus
{
	Inserted = 0,
	Updated = 1,
	Rejected = 2,
}
