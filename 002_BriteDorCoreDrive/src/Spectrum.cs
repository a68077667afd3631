namespace BriteDor.Core.Drive;

/// <summary>Точка амплитудного спектра: частота, Гц, и амплитуда в единицах сигнала.</summary>
public readonly record struct SpectrumPoint(double FrequencyHz, double Amplitude);
