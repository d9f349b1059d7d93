/*
 * A script property fixed to one value, read-only unless canset.
 */
using AliceScript;

namespace Alice_in_Discord
{
    class PersonalityProperty : PropertyBase
    {
        public PersonalityProperty(Variable v, bool canset = false)
        {
            Default = v;
            CanSet = canset;
        }
    }
}
