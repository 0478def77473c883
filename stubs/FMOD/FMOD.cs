// Stand-in for the FMOD core API (plain, no sound): RESULT, VECTOR and ATTRIBUTES_3D.
namespace FMOD
{
    public enum RESULT { OK, ERR_EVENT_NOTFOUND, ERR_INVALID_HANDLE }

    public struct VECTOR
    {
        public float x, y, z;
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position, velocity, forward, up;
    }
}
