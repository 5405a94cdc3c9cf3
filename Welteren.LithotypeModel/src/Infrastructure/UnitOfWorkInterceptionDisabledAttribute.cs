/*
 * Marks a method with a flag that carries no data; only methods may bear it.
 */
using System;

namespace Welteren.LithotypeModel.Infrastructure {
	[AttributeUsage(AttributeTargets.Method)]
	public class UnitOfWorkInterceptionDisabledAttribute : Attribute { }
}
