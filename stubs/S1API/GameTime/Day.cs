// Stand-in for S1API.GameTime.Day: the weekday, in the game's order.
namespace S1API.GameTime
{
    public enum Day
    {
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday,
        Sunday
    }
}
