/*
 * Adds an id and a name to PeriodAdd; ToString returns the name.
 */
namespace ValtaVex
{
    public class Period : PeriodAdd
    {
        public int id;
        public string name;

        public override string ToString()
        {
            return name;
        }
    }
}
