namespace Fast.Chart.Charts;

/// <summary>
/// 拿序列与点下标定位一个坐标系数据点。
/// </summary>
public readonly record struct XyPointRef(int Series, int Point);
