/*
 * Relays messages from non-UI code to the GUI through a static event: DoMessage wraps an error
 * flag, a message ident and arguments in MessageToGuiEventArgs and raises Message. With no
 * subscribers the call does nothing.
 */
using System;


namespace ALDATO.EcoSystem
{
  public class MessageToGuiEventArgs
  {
    private string _MsgIdent;
    private bool _IsError;
    private object[] _Args;

    public MessageToGuiEventArgs(bool isError, string msgIdent, params object[] args)
    { MsgIdent = msgIdent; IsError = isError; Args = args; }

    public string MsgIdent { get { return _MsgIdent; } set { _MsgIdent = value; } }
    public bool IsError { get { return _IsError; } set { _IsError = value; } }
    public object[] Args { get { return _Args; } set { _Args = value; } }
  }
  public static class MessageToGuiProxy
  {
    /// <summary>
    /// Static event: handlers stay referenced until they are removed.
    /// </summary>
    public static event Action<MessageToGuiEventArgs> Message;

    public static void DoMessage(bool isError, string msgIdent, params object[] args)
    {
      if (Message!=null)
      {
        Message(new MessageToGuiEventArgs(isError, msgIdent, args));
      }
    }
  }
}
