/*
 * Holds the two gender codes, with Female as 0 and Male as 1.
 */
namespace Com.Dravotix
{
    public class Profile
    {
        public enum GenderType
        {
            Female = 0,
            Male = 1
        }
    }
}
