/*
 * Holds one staging slot: a class name and the left and right drivers with their dial-ins. Each
 * setter raises PropertyChanged so bound views update. The text "- none -" marks an unassigned
 * value, and Clear restores every field to that state.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelriLix.Models;

public class StagingEntry : INotifyPropertyChanged
{
    private string _className   = "- none -";
    private string _leftDriver  = "- none -";
    private string _rightDriver = "- none -";
    private decimal _leftDialIn;
    private decimal _rightDialIn;

    public string ClassName   { get => _className;   set { _className   = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsEmpty)); } }
    public string LeftDriver  { get => _leftDriver;  set { _leftDriver  = value; OnPropertyChanged(); } }
    public string RightDriver { get => _rightDriver; set { _rightDriver = value; OnPropertyChanged(); } }
    public decimal LeftDialIn  { get => _leftDialIn;  set { _leftDialIn  = value; OnPropertyChanged(); } }
    public decimal RightDialIn { get => _rightDialIn; set { _rightDialIn = value; OnPropertyChanged(); } }
    /// <summary>
    /// Emptiness is judged only by ClassName being blank or "- none -", and driver names are not
    /// checked; that is why ClassName's setter also notifies IsEmpty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(ClassName) || ClassName == "- none -";

    public void Clear()
    {
        ClassName   = "- none -";
        LeftDriver  = "- none -";
        RightDriver = "- none -";
        LeftDialIn  = 0m;
        RightDialIn = 0m;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
