/*
 * Marks a class as a component. AssemblyScanner copies its ID, interface, optional names and
 * capabilities into the registry snapshot.
 */
using System;

public class ComponentAttribute : Attribute
{
	public readonly string ComponentId;
	public readonly Type ConstructorArgType;
	public readonly Type InterfaceType;
	public string NodeName, FriendlyName;
	public string[] Capabilities;
	
	public ComponentAttribute(string componentId, Type constructorArgType, Type interfaceType) { ComponentId = componentId; ConstructorArgType = constructorArgType; InterfaceType = interfaceType; }
}
