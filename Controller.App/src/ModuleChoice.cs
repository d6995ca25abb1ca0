/*
 * Holds one selectable item with a fixed id and title; only the selection raises change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Controller.App;

/// <summary>Ein wählbarer Bestandteil.</summary>
public sealed partial class ModuleChoice : ObservableObject
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    [ObservableProperty] private bool _selected;
}
