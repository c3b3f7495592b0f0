namespace JJKCards.Util
{
    internal static partial class ArtSpec
    {
        /// <summary>One image layer of a card's art, in art pixels (y down), with its pivot and motions.</summary>
        internal struct Layer
        {
            public string Name;
            public float X;
            public float Y;
            public float W;
            public float H;
            public float Px;
            public float Py;
            /// <summary>
            /// Arrays are references, so copying a Layer shares this array; editing one copy's
            /// motions changes the other's.
            /// </summary>
            public Motion[] Motions;
        }

        /// <summary>One looping motion: period, amplitudes, phase and start/end values.</summary>
        internal struct Motion
        {
            public MotionType Type;
            public float P;
            public float A;
            public float B;
            public float Ph;
            public float X0;
            public float Y0;
            public float X1;
            public float Y1;
        }

        /// <summary>
        /// Each member has an explicit number, so reordering keeps existing values stable; a new
        /// type needs an unused number.
        /// </summary>
        internal enum MotionType
        {
            Bob = 0,
            Sway = 1,
            Pulse = 2,
            Flicker = 3,
            Fade = 4,
            Loopmove = 5,
            Expand = 6,
            Spin = 7,
            Shake = 8,
            Strike = 9,
            Burst = 10,
            Blink = 11,
            Jab = 12,
            Hit = 13,
            Swing = 14,
        }
    }
}
