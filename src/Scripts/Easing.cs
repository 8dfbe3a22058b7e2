/*
 * Easing curves mapping progress x from 0 to 1 to an eased value; each gives 0 at x=0 and 1 at
 * x=1.
 */
using Godot;

public static class Easing 
{
    public static float EaseInOutSine(float x) => -(Mathf.Cos(Mathf.Pi * x) - 1) / 2;
    public static float EaseOutElastic(float x)
    {
        const float c4 = 2 * Mathf.Pi / 3;

        // Pins the ends: at x=1 the formula alone gives about 1.0005.
        return x is 0 ? 0
                : x is 1 ? 1
                : Mathf.Pow(2, -10 * x) * Mathf.Sin((x * 10 - 0.75f) * c4) + 1;
    }



    public static float EaseOutBack(float x)
    {
        const float c1 = 1.70158f;
        const float c3 = c1 + 1;

        return 1 + c3 * Mathf.Pow(x - 1, 3) + c1 * Mathf.Pow(x - 1, 2);
    }

    public static float EaseInOutCubic(float x) => x < 0.5 ? 4 * x * x * x : 1 - Mathf.Pow(-2 * x + 2, 3) / 2;
}
