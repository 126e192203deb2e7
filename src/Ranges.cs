/*
 * Holds a float minimum, maximum and step fixed at construction; the parameterless form makes all
 * three zero, and only minimum and maximum are exposed.
 */
namespace GARTARO.TangentWrapper;

public class Ranges
{
    private float Min;

    private float Max;

    private float Step;

    public Ranges()
    {
        Min = 0f;
        Max = 0f;
        Step = 0f;
    }

    public Ranges(float argMin, float argMax, float argStep)
    {
        Min = argMin;
        Max = argMax;
        Step = argStep;
    }

    public float GetMin()
    {
        return Min;
    }

    public float GetMax()
    {
        return Max;
    }
}
