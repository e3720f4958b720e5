namespace MediaAnalyzer.Tapes;

// A tape's waves: one wave per pair of pulses when the pulses are half waves, the pulses
// themselves otherwise.
public sealed class Waves
{
    public double[] Micro { get; }     // Duration of each wave.
    public int[] Pulse { get; }        // Index of a wave's first pulse.
    public int Count => this.Micro.Length;

    private Waves(double[] micro, int[] pulse)
    {
        this.Micro = micro;
        this.Pulse = pulse;
    }

    public static Waves Of(TapeImage tape)
    {
        int pulses = tape.Pulses.Length;

        if (!tape.HalfWaves)
        {   double[] micro = new double[pulses];
            int[] pulse = new int[pulses];

            for (int at = 0; at < pulses; at++)
            {   micro[at] = tape.Micro(at);
                pulse[at] = at;
            }

            return new Waves(micro, pulse);
        }
        else
        {   int count = pulses / 2;
            double[] micro = new double[count];
            int[] pulse = new int[count];

            for (int wave = 0; wave < count; wave++)
            {   micro[wave] = tape.Micro(2 * wave) + tape.Micro(2 * wave + 1);
                pulse[wave] = 2 * wave;
            }

            return new Waves(micro, pulse);
        }
    }

    // The first pulse of a wave; past the last wave, the given pulse count.
    public int PulseAt(int wave, int pulses)
        => wave < this.Count ? this.Pulse[wave] : pulses;
}
