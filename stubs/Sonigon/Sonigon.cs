// Stand-in for Sonigon (ROUNDS' sound library): src only imports the namespace, which needs one type to exist.
namespace Sonigon
{
    public class SoundEvent { }
}
