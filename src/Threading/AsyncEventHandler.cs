 /*
  * Event handler shapes that return a Task, so callers can await each handler.
  */
 using System;
 using System.Threading.Tasks;

 namespace JalreZa.Threading
 {
  public delegate Task AsyncEventHandler(object sender, EventArgs e);
  public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);
 }
