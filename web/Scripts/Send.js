// 发送对话框（SendUIPage、MoblieSendUIPage）的脚本：选择节点和执行人、检查表、审批意见，调用send.ashx发送
// 页面给出：wwwroot, programId, sendType, currNodeId, recordId, str_nodesid, skipNodes, itemsLength
var flowResult = '';
// AES key and IV of the check list, the same as the JsAesKey setting in Web.config
var jsAesKey = 'altaTecJsKey2016';

function byName(name) {
    return document.getElementsByName(name);
}

// 全选或取消节点的执行人
function selectall(nodeId) {
    var all = document.getElementById('che_node' + nodeId + '_users_all');
    var users = byName('che_node' + nodeId + '_users');
    for (var i = 0; i < users.length; i++) {
        users[i].checked = all.checked;
    }
}

// 常用意见
function send_agree(n) {
    document.getElementById('tex_remark').value = ['同意', '通过', '不同意', '不通过'][n];
}

// 审批结果：0同意，1拒绝
function setflowresult(n) {
    flowResult = n == 0 ? '同意' : '拒绝';
    byName('rad_yj')[n].checked = true;
}

// 检查结果YES/NO，只能选一个
function checklist_select(box, i) {
    var boxes = byName('item_' + i + '_31');
    for (var k = 0; k < boxes.length; k++) {
        if (boxes[k] != box) {
            boxes[k].checked = false;
        }
    }
    document.getElementById('item_' + i + '_310').value = box.checked ? box.value : '';
}

// 需要检查的项目：选中后才填写检查结果
function checklist_select32(box, i) {
    document.getElementById('span_' + i + '_31').style.display = box.checked ? '' : 'none';
    document.getElementById('item_' + i + '_310').value = box.checked ? '' : 'NA';
}

// 显示或隐藏节点的执行人
function displayUsers(nodeId) {
    var table = document.getElementById('tab' + nodeId);
    table.style.display = table.style.display == 'none' ? '' : 'none';
}

// 流程日志
function OpenFlowLog(flowId, nodeId, recordId) {
    window.open(wwwroot + '/flowlog.ashx?lcid=' + flowId + '&jdid=' + nodeId + '&rid=' + encodeURIComponent(recordId));
}

// 检查表的答案：项目;必须/需要;结果;意见;…，AES加密；未答完必须项目时为null
function checklist() {
    var s = '';
    for (var i = 0; i < itemsLength; i++) {
        var need = document.getElementById('item_' + i + '_2').innerHTML;
        var result = document.getElementById('item_' + i + '_310').value;
        if (result == '') {
            alert('请填写检查结果：' + document.getElementById('item_' + i + '_1').innerHTML);
            return null;
        }
        s += document.getElementById('item_' + i + '_1').innerHTML + ';' + need + ';' + result + ';' + document.getElementById('item_' + i + '_4').value + ';';
    }
    var key = CryptoJS.enc.Utf8.parse(jsAesKey);
    return CryptoJS.AES.encrypt(CryptoJS.enc.Utf8.parse(s), key, { iv: key }).ciphertext.toString();
}

function send(nodes, users, action, param, isqz) {
    var ck = isqz == 2 ? checklist() : '';
    if (ck == null) {
        return;
    }
    var url = wwwroot + '/send.ashx?proid=' + programId + '&recid=' + encodeURIComponent(recordId)
        + '&nodes=' + nodes + '&users=' + encodeURIComponent(users)
        + '&remark=' + encodeURIComponent(encodeURIComponent(document.getElementById('tex_remark').value))
        + '&m=1&param=' + encodeURIComponent(param) + '&action=' + action + '&ck=' + ck
        + '&skipnodes=' + (typeof skipNodes == 'undefined' ? '' : skipNodes);
    var xhr = new XMLHttpRequest();
    xhr.open('GET', url, false);
    xhr.send();
    parent.hideDialog(xhr.responseText);
}

// 发送或退回
function ok(isqz) {
    var nodes = [], users = [];
    var radios = byName('radionode');
    for (var i = 0; i < radios.length; i++) {
        if (!radios[i].checked) {
            continue;
        }
        var nodeId = radios[i].value, list = [];
        var boxes = byName('che_node' + nodeId + '_users');
        for (var k = 0; k < boxes.length; k++) {
            if (boxes[k].checked) {
                list.push(boxes[k].value);
            }
        }
        if (list.length == 0 && radios[i].getAttribute('nodes') != '') {
            alert('请选择执行人：' + radios[i].getAttribute('nodedesc'));
            return;
        }
        nodes.push(nodeId);
        users.push(list.join(','));
    }
    if (nodes.length == 0) {
        alert('请选择节点');
        return;
    }
    send(nodes.join(','), users.join(';'), sendType == '退回' ? 'return' : '1', '', isqz);
}

// 审批；退回的对话框（sendType 退回）为退回
function prok(isqz) {
    if (flowResult == '') {
        alert('请选择意见');
        return;
    }
    send(str_nodesid, '', sendType == '退回' ? 'return' : '0', flowResult, isqz);
}
