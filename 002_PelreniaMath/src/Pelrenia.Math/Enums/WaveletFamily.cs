/*
 * Names wavelet families and the soft or hard thresholding choices.
 */
namespace Pelrenia.Math;

public enum WaveletFamily { Haar, Daubechies, Symlet, Coiflet }

public enum ThresholdMode { Soft, Hard }
