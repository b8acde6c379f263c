namespace IxveVia
{
    internal static partial class ClubOverview
    {
    }
}
