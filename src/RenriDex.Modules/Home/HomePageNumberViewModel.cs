/*
 * A page indicator entry: its number and whether it is the current page.
 */
namespace RenriDex.Modules.Home;

public sealed record HomePageNumberViewModel(
    int Number,
    bool IsCurrent);
