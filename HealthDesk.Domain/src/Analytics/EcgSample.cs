namespace HealthDesk.Domain.Analytics;

/// <summary>A single sample of an ECG waveform.</summary>
/// <param name="Sequence">Sample number (from 0).</param>
/// <param name="ValueMv">Voltage (mV).</param>
public sealed record EcgSample(int Sequence, double ValueMv);
