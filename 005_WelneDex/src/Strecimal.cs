namespace WelneDex
{
    public class Strecimal
    {
        public decimal Index { get; set; }
        public string Word { get; set; }

        public Strecimal(decimal index, string word)
        {
            Index = index;
            Word = word;
        }
    }
}
