/*
 * Holds server names that FillServerList appends one at a time, in call order.
 */
using UnityEngine;
using System.Collections.Generic;

public class Interface : MonoBehaviour
{
    public List <string> ServerNames; // Имена серверов

    public void FillServerList(string Name)
    {
        ServerNames.Add(Name);
    }
}
