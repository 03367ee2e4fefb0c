/*
 * Six concrete encoder actions, one per physical position, each passing its tag, side and index to
 * Encoders. The tags must match the LPDE_i_j names built in EncodersButtons so that turns and
 * presses share a tag.
 */
namespace Loupedeck.SPADPlugin.Actions
{
    public class Encoder_1_1 : Encoders
    {
        public Encoder_1_1() : base("LPDE_1_1", 1, 1) { }
    }

    public class Encoder_1_2 : Encoders
    {
        public Encoder_1_2() : base("LPDE_1_2", 1, 2) { }
    }

    public class Encoder_1_3 : Encoders
    {
        public Encoder_1_3() : base("LPDE_1_3", 1, 3) { }
    }
    public class Encoder_2_1 : Encoders
    {
        public Encoder_2_1() : base("LPDE_2_1", 2, 1) { }
    }

    public class Encoder_2_2 : Encoders
    {
        public Encoder_2_2() : base("LPDE_2_2", 2, 2) { }
    }

    public class Encoder_2_3 : Encoders
    {
        public Encoder_2_3() : base("LPDE_2_3", 2, 3) { }
    }
}
