// Target of the `interop` alias in the component wrapper files; nothing is taken from it.
public static class ObsidianInterop
{
}
