/*
 * Holds an operator's name and id as two settable strings.
 */
namespace Ocean_Leak_Test
{
    internal struct Operator
    {
        public string Name { get; set; }

        public string Id { get; set; }
    }
}
