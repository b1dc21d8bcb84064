/*
 * Three read modes, values 0 to 2; PreRead is the default.
 */
namespace AlbeRix
{
    public enum ReadControlsEnum
    {
        PreRead = 0,
        LazyRead = 1,
        OnDemmand = 2
    }
}
