using Model.Definition;
using Model;
using UnityEngine;

/// <summary>
/// Only used as a marker: the inspector patch shows the Build button on cars that carry this
/// component in their children.
/// </summary>
public class CustomizableGP38Base : MonoBehaviour
{
// Start is called before the first frame update
void Start()
{

}

// Update is called once per frame
void Update()
{

}
}
