/*
 * Holds one named action of a flow step: the delegate to run and the flow code that DoAction adds
 * as the delegate's last argument.
 */
using System;

namespace MibeLix.WorkFlow
{
    public class Submits
    {
        private string _ActionCode;
        public string ActionCode
        {
            get { return _ActionCode; }
            set { _ActionCode = value; }
        }
        private Delegate _Action;
        public Delegate Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        private string _NextFlow;
        public string NextFlow
        {
            get { return _NextFlow; }
            set { _NextFlow = value; }
        }

        /// <summary>
        /// Until this is called, NextFlow stays null, and null is what DoAction passes.
        /// </summary>
        public void SubmitTo(string nextflow)
        {
            this.NextFlow = nextflow;
        }
    }


}
