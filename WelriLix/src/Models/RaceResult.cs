/*
 * Plain data holder for one recorded run, with no logic of its own. Every field is a string except
 * RaceLength, so numbers such as ET and speed stay in whatever text form they were assigned.
 */
namespace WelriLix.Models;

public class RaceResult
{
    public string   DateTime      { get; set; } = string.Empty;
    public string   ClassName     { get; set; } = string.Empty;
    public string   Lane          { get; set; } = string.Empty;
    public string   Number        { get; set; } = string.Empty;
    public string   DriverName    { get; set; } = string.Empty;
    public string   ET            { get; set; } = string.Empty;
    public string   Speed         { get; set; } = string.Empty;
    public string   RT            { get; set; } = string.Empty;
    /// <summary>
    /// The flags default to "NO" and the dial-in to "0.000"; every other string starts empty.
    /// </summary>
    public string   RedLight      { get; set; } = "NO";
    public string   DialIn        { get; set; } = "0.000";
    public string   Breakout      { get; set; } = "NO";
    public string   Ft60          { get; set; } = string.Empty;
    public string   Ft330         { get; set; } = string.Empty;
    public string   Speed660      { get; set; } = string.Empty;
    public string   Ft660         { get; set; } = string.Empty;
    public string   Speed1000     { get; set; } = string.Empty;
    public string   Ft1000        { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the rest, this is an int, and it defaults to 0.
    /// </summary>
    public int      RaceLength    { get; set; }
    public string   WinLoss       { get; set; } = string.Empty;
    public string   Margin        { get; set; } = string.Empty;
}
