/*
 * Byte-sized choice of whether an encoder push acts on push or on release; Push is zero.
 */
namespace SimOs.Models.Enums;

public enum EncoderPushButtonActivationMode : byte
{
    Push,
    Release
}
