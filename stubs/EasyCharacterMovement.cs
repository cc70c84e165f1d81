// Stand-in for Easy Character Movement's rotation modes, which the game's controller uses.
namespace EasyCharacterMovement
{
    public enum RotationMode
    {
        None,
        OrientRotationToMovement,
        Custom
    }
}
