namespace lannotix.client.windows.Models
{
    /// <summary>The user document's flow_ratio map: value, optional trends, time breakdown and points.</summary>
    public record FlowRatioData(double Value, double? Ratio, double? Delta, double? Avg7d, double? AvgMonth,
        FlowRatioBreakdown Breakdown, FlowPointsBreakdown Points);

    public record FlowRatioBreakdown(long DeepworkMs, long ShallowworkMs, long ScreensinkMs, long DispersedmodeMs);

    public record FlowPointsBreakdown(double Total, double ScreenFreeBonus, double CheckinBonus, double SelfevalBonus);
}
