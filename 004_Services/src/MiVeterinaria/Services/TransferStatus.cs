/*
 * Plain data holder for the transfer screen: primary, linked and enabled flags, pending count,
 * last sync and error, context and a peer list that starts empty.
 */
using System;
using System.Collections.Generic;
using Kodomo.Access.Transfers;
namespace MiVeterinaria.Services
{
    public sealed class TransferStatus
    {
        public bool IsPrimary{get;set;}public bool Linked{get;set;}public bool Enabled{get;set;}public string BlockedReason{get;set;}public int Pending{get;set;}public DateTime? LastSyncUtc{get;set;}public string LastError{get;set;}
        public TransferContext Context{get;set;}public List<TransferPeer> Peers{get;set;}=new List<TransferPeer>();
    }
}
