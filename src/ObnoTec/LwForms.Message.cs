/*
 * Declares the message-box button sets, the icons and the button a user clicked.
 */
namespace ObnoTec
{
    internal enum MsgButtons { OK, OKCancel, YesNo, YesNoCancel }

    internal enum MsgIcon { None, Info, Warning, Error, Question }

    internal enum MsgResult { None, OK, Cancel, Yes, No }
}
