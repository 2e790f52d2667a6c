/*
 * Collects text in a static buffer through Add; Write prints any buffered text to the console and
 * then clears it.
 */
using System;
using System.Windows.Forms;

namespace Quatetec.Encryption
{
    class Log
    {
        static string _text;
        static public void Add(string text)
        {
            _text = _text + text;
        }

        static public void Write()
        {
            if (_text != null)
                Console.Write(_text);
            _text = null;
        }
    }

}
