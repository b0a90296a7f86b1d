namespace WelriLix.Data.Api;

/// <summary>A single value as the data API's JSON body (a write with nothing to return answers true).</summary>
public sealed record ApiValue<T>(T Value);
