/*
 * Unregister request that keeps the register layout but uses Id 3.
 */
namespace SolvoZo.Betta.Communication.Live
{
    public class LiveUnregisterPacket : LiveRegisterPacket
    {
        public override byte Id => 3;
    }
}
