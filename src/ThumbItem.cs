/*
 * Holds one slide's thumbnail state for data binding: the image, and the current and past flags
 * that SelectStrip sets. Those three raise PropertyChanged through Set; Index and the sizes are
 * fixed at initialization.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace BrontoPDF;

/// <summary>One slide's thumbnail in the strip and in the overview.</summary>
public sealed class ThumbItem : INotifyPropertyChanged
{
    private BitmapSource? _image;
    private bool _isCurrent;
    private bool _isPast;

    public int Index { get; init; }

    /// <summary>
    /// One-based for display: Index 0 shows "1".
    /// </summary>
    public string Label => (Index + 1).ToString();

    public double ThumbHeight { get; init; }

    public double StripWidth { get; init; }

    public BitmapSource? Image
    {
        get => _image;
        set => Set(ref _image, value);
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        set => Set(ref _isCurrent, value);
    }

    public bool IsPast
    {
        get => _isPast;
        set => Set(ref _isPast, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The property's own name arrives through CallerMemberName. Equal values return early, so
    /// SelectStrip rewriting every item only notifies those that actually flip.
    /// </summary>
    private void Set<T>(ref T storage, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return;
        storage = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
