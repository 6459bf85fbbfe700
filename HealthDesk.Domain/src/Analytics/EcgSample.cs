namespace HealthDesk.Domain.Analytics;

/// <summary>ECG 波形中的单个样本点。</summary>
/// <param name="Sequence">样本序号（从 0 开始）。</param>
/// <param name="ValueMv">电压值（mV）。</param>
public sealed record EcgSample(int Sequence, double ValueMv);
