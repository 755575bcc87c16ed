/*
 * Defines an abstract action with a single Execute method, and one concrete action that prints its
 * stored name to the console when run.
 */
using System;

namespace CalsaVel.Vegas.ChatEDT
{
    public abstract class BaseAction
    {
        public abstract void Execute();
    }

    public class DerivedAction : BaseAction
    {
        private readonly string _actionName;

        public DerivedAction(string actionName)
        {
            _actionName = actionName;
        }

        public override void Execute()
        {
            Console.WriteLine("Executing action: " + _actionName);
        }
    }
}
