/*
 * Dual COM interface that exposes the signing method to COM clients.
 */
using System;
using System.Runtime.InteropServices;

[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]

public interface PotpSrv1
{
    String PotpisiNals(String sMedij, String subjectCN, String issuerDN, String sSveZaPotpis, String sParametar5);
	
}
