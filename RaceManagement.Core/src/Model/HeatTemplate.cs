/*
 * Holds a named grid layout as a list of numbers indexed by grid slot.
 */
using System.Collections.Generic;

namespace RaceManagement.Core.Model
{
    public class HeatTemplate
    {
        public HeatTemplate(string name)
        {
            Template = new List<int>();
            Name = name;
        }

        public string Name { get; private set; }

        public List<int> Template { get; private set; }

        public void SetGridSlot(int position, int number)
        {
            // Pads with zeros up to the slot, so SetGridSlot(2, 7) on an empty template gives 0,
            // 0, 7.
            while (Template.Count <= position)
            {
                Template.Add(0);
            }

            Template[position] = number;
        }
    }
}
