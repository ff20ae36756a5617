using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeltaVex.ViewModels.Base;
using BeltaVex.Models;
using Microsoft.Extensions.Logging;
using BeltaVex.Services.NaverApi;
using BeltaVex.Services.NaverApi.Models;
using BeltaVex.Services.Storage;
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using System.Windows;

using System.Collections.Generic;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;
namespace BeltaVex.ViewModels;

public partial class MainViewModel : ViewModelBase
{

    /// <summary>가져오기·새로고침을 한 번에 하나씩만 돌리는 관문.</summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>사용 가능한 광고 계정이 있는지.</summary>
    private bool HasAccounts => _accounts.HasUsable;

    /// <summary>행 이벤트 억제 범위(일괄변경 등)가 열려 있는지 — 그동안 행을 갈아끼우지 않는다.</summary>
    private bool HasActiveScope => _suppressRowEvents;

    private enum AmountField
    {
        MaxBid,
        AddAmount,
        CurrentBid,
        StartBid
    }

}
