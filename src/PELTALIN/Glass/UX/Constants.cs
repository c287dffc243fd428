/*
 * Aspect enums. AspectRatio runs from widest to tallest, e.g. 16x9 at 1.78 before 4x3 at 1.33.
 */
using PELTALIN.Glass.UX;
using UnityEngine;


public enum AspectRatio
{
    Aspect_Uwide,
    Aspect_16x9,
    Aspect_16x10,
    Aspect_3x2,
    Aspect_4x3,
    Aspect_5x4,
    Aspect_Utall,
}

public enum AspectRange
{
    universal,

    from_i1610_to_32,
    from_i32_to_43,
    from_i43_to_54,
    exact_54,
    from_i169_to_1610,
}

namespace PELTALIN.Glass.UX
{
    public enum Aspect
    {
        Wide,
        iPad
    }
}
