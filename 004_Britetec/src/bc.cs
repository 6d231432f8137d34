/*
 * Holds an ak entry, a name and a number, each set through an overload of to, together with the e
 * that owns it and an ar created for it.
 */
namespace Britetec
{
    public sealed class bc
    {
        private ak entry = null;
        private string name = null;
        private int number = 0;
        private e owner;
        private ar helper;

        public bc(e parent)
        {
            // owner is set before ar is built from this, so ar can already reach the owner through
            // ejp; entry, name and number are still at their defaults at that point.
            owner = parent;
            helper = new ar(this);
        }

        public ak to()
        {
            return entry;
        }

        /// <summary>
        /// Which to setter runs depends on the argument type: ak, string or int.
        /// </summary>
        public void to(ak value)
        {
            entry = value;
        }

        public string ejn()
        {
            return name;
        }

        public void to(string value)
        {
            name = value;
        }

        public int ejo()
        {
            return number;
        }

        public void to(int value)
        {
            number = value;
        }

        public e ejp()
        {
            return owner;
        }

        public ar ejq()
        {
            return helper;
        }
    }
}
